/*
 * Starts one client process for a test class with its own Mono registry and home folder, so its
 * settings are isolated from the machine's. The constructor writes the machine-wide and per-user
 * values.xml files first, finds start-client.sh above the test binaries and starts it through bash
 * with MONO_REGISTRY_PATH and HOME pointing into Root. It then waits until the client accepts TCP
 * connections and has written its defaults. Dispose ends the helper processes and the client
 * before deleting Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using elmeLor.Stubs;

namespace elmeLor.Tests
{
    /// <summary>
    /// Starts the built client once, as the README's start command does, with settings of its own:
    /// its own machine-wide registry and home folder (for the per-user registry). The home screen
    /// folders are in the data folder, as the shipped settings have them. A per-user ScrollBarOption is
    /// set before the start, to be left alone by the defaults.
    /// </summary>
    public sealed class ClientFixture : IDisposable
    {
        public const int Port = 44311;
        public const string AuthId = "test-authentication-id";

        private readonly Process _client;

        public ClientFixture()
        {
            // A fresh GUID per fixture keeps each run's registry and home folder apart.
            Root = Path.Combine(Path.GetTempPath(), "ixsaLiaClientTests-" + Guid.NewGuid().ToString("N"));
            ImagePath = Path.Combine(DataFolder, "Images");
            string machine = Path.Combine(Root, "registry", "LocalMachine", "software", "ixsalia pro client");
            WriteValues(machine, "Port Number", Port.ToString(), "AuthenticationID", AuthId);
            WriteValues(Path.Combine(machine, "client home screen"), "Image-Path", ImagePath, "Video-Path", Path.Combine(DataFolder, "Video"));
            string home = Path.Combine(Root, "home");
            // The client reads its per-user registry from HOME, which is set to this folder.
            UserSettings = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "ixsalia pro client", "client home screen", "values.xml");
            // Written before the start so that a test can check that the client's defaults do not
            // overwrite an existing value.
            WriteValues(Path.GetDirectoryName(UserSettings), "ScrollBarOption", "1");

            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holds start-client.sh. If none does,
            // GetDirectoryName reaches null and Path.Combine throws.
            while (!File.Exists(Path.Combine(repo, "start-client.sh")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(repo, "start-client.sh") + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            start.EnvironmentVariables["HOME"] = home;
            _client = Process.Start(start);
            Samples = Path.Combine(repo, "stubs", "Server");

            // Connection failures are swallowed by WaitFor until the listener accepts a
            // connection.
            WaitFor(() => { using (new TcpClient("localhost", Port)) { } return true; });
            // Mono writes the registry a few seconds after a change.
            WaitFor(() => File.ReadAllText(UserSettings).Contains("Password"));
            // Taken before any test runs, because a test later changes Display-Type in this file.
            UserSettingsAtStart = File.ReadAllText(UserSettings);
        }

        public static readonly string DataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ixsaLia Pro Client");

        public string Root { get; private set; }
        public string ImagePath { get; private set; }
        public string Samples { get; private set; }
        public string UserSettings { get; private set; }
        public string UserSettingsAtStart { get; private set; }

        public ClientConnection Connect()
        {
            return new ClientConnection("localhost", Port, AuthId, 60000);
        }

        /// <summary>
        /// Tries the condition up to 61 times, 500 ms apart, which is about 30 seconds. Exceptions
        /// on tries 0 to 59 count as false. On try 60 an exception propagates, and a false result
        /// throws TimeoutException.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (Exception) when (tries < 60)
                {
                }
                if (tries >= 60)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The arguments alternate name, value, name, value. Values go into the XML unescaped, and
        /// an odd count throws IndexOutOfRangeException.
        /// </summary>
        private static void WriteValues(string key, params string[] namesAndValues)
        {
            Directory.CreateDirectory(key);
            string xml = "<values>\n";
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                xml += "<value name=\"" + namesAndValues[i] + "\" type=\"string\">" + namesAndValues[i + 1] + "</value>\n";
            }
            File.WriteAllText(Path.Combine(key, "values.xml"), xml + "</values>\n");
        }

        public void Dispose()
        {
            // Ends any Signer or home screen process that the jobs left running.
            foreach (string name in new[] { "ixsaLia Signer", "ixsaLiaProClientHomeScreen" })
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    process.Kill();
                }
            }
            _client.Kill();
            // Waits for the client to exit before Root is deleted.
            _client.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
