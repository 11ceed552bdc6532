// Stand-in for the "ixsaLia Signer" program, where a person reads and signs the document. It signs
// nothing: it takes its one argument, "<pdf path>*<server name>*<client action>", and plays the
// client action. A result word is reported to the client at once on the pipe "ixsaLiaNPIPE";
// any other action keeps the session open and answers the client's commands on "ixsaLiaNPIPE2":
// SAVESIGNEDDOC reports DONE, CLOSESIGNINGSESSION reports DONE and ends, RESUMESIGNINGSESSION
// goes on.
using System;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace elmeLor.Stubs
{
    internal static class Signer
    {
        private static readonly string[] Results =
            { "DONE", "FORMUNCHANGED", "CANCEL", "ERROR", "EXPIRED", "PDFSAVECANCEL", "MSGTIMEOUT", "MSGRUNNING", "SECURED" };

        private static void Main(string[] args)
        {
            string[] parts = string.Join(" ", args).Split('*');
            string action = parts[parts.Length - 1].Trim();
            Console.WriteLine("Signing " + parts[0] + " with client action " + action);
            if (Results.Contains(action))
            {
                Report(action);
                return;
            }
            while (true)
            {
                string command;
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("ixsaLiaNPIPE2", PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    byte[] buffer = new byte[64];
                    command = Encoding.UTF8.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length));
                }
                Console.WriteLine("Command " + command);
                if (command == "SAVESIGNEDDOC" || command == "CLOSESIGNINGSESSION")
                {
                    Report("DONE");
                }
                if (command == "CLOSESIGNINGSESSION")
                {
                    return;
                }
            }
        }

        private static void Report(string result)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ixsaLiaNPIPE", PipeDirection.Out))
            {
                pipe.Connect(10000);
                byte[] data = Encoding.UTF8.GetBytes(result);
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
            }
        }
    }
}
