using log4net.Config;
using System;
using System.Runtime.InteropServices;

namespace elmeLor
{
#pragma warning disable S1118 // Utility classes should not have public constructors
    internal class Program
    {
        // window state
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        // Changes the visibility of the window
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // Returns the window handle
        [DllImport("Kernel32")]
        static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// Logging is configured first so that anything logged later uses the configuration.
        /// </summary>
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();

            IntPtr hWnd = GetConsoleWindow();
            // The console window is hidden so the signing client runs in the background.
            ShowWindow(hWnd, SW_HIDE);

            // Run PDF Signing Client
            new PDFSigningClient();
        }
    }
#pragma warning restore S1118
}
