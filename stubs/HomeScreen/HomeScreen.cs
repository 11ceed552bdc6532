// Stand-in for the client's home screen program, which shows the images or videos set up by the
// server between signing sessions. It shows nothing and runs until the client ends it.
using System;
using System.Threading;

namespace elmeLor.Stubs
{
    internal static class HomeScreen
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Home screen started, minimized: " + string.Join(" ", args));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
