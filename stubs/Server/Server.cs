// Stand-in for the ixsaLia Pro Server, the program that finds the clients and commands them. It
// does the server's side of each job once, from the command line (see README), and its
// ClientConnection and message builders serve the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace elmeLor.Stubs
{
    /// <summary>
    /// One TLS connection to the client. Every message is a 4-byte little-endian length and that
    /// many bytes; a request is "type~AuthenticationID~body".
    /// </summary>
    public class ClientConnection : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly SslStream _stream;
        private readonly string _authId;

        public ClientConnection(string host, int port, string authId, int readTimeout)
        {
            _authId = authId;
            _tcp = new TcpClient(host, port);
            // The client's certificate is self-signed.
            _stream = new SslStream(_tcp.GetStream(), false, (sender, certificate, chain, errors) => true);
            _stream.AuthenticateAsClient(host);
            _stream.ReadTimeout = readTimeout;
        }

        public void Send(string type, byte[] body)
        {
            byte[] head = Encoding.UTF8.GetBytes(type + "~" + _authId + "~");
            _stream.Write(BitConverter.GetBytes(head.Length + body.Length), 0, 4);
            _stream.Write(head, 0, head.Length);
            _stream.Write(body, 0, body.Length);
            _stream.Flush();
        }

        public void Send(string type, string body)
        {
            Send(type, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// The next message, or null when the client has closed the connection.
        /// </summary>
        public byte[] Receive()
        {
            byte[] length = ReadExactly(4);
            return length == null ? null : ReadExactly(BitConverter.ToInt32(length, 0));
        }

        public string ReceiveText()
        {
            byte[] message = Receive();
            return message == null ? null : Encoding.UTF8.GetString(message);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = _stream.Read(data, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
            }
            return data;
        }

        public void Dispose()
        {
            _stream.Dispose();
            _tcp.Close();
        }
    }

    public static class ServerStandIn
    {
        public const int DiscoveryPort = 22022;

        /// <summary>
        /// The PUSHPDF body: "action~name.pdf~server~", the parameter file and the PDF, each after
        /// its int32 length.
        /// </summary>
        public static byte[] PushPdfBody(string clientAction, string pdfName, string serverName, byte[] parameters, byte[] pdf)
        {
            MemoryStream body = new MemoryStream();
            Write(body, Encoding.UTF8.GetBytes(clientAction + "~" + pdfName + "~" + serverName + "~"));
            Write(body, BitConverter.GetBytes(parameters.Length));
            Write(body, parameters);
            Write(body, BitConverter.GetBytes(pdf.Length));
            Write(body, pdf);
            return body.ToArray();
        }

        /// <summary>
        /// The SETUPHOMESCREEN body: the settings and the number of files, each ended by "~"; then
        /// for each file 4 bytes the client skips, the name and the data after their int32
        /// lengths; last the video bar option.
        /// </summary>
        public static byte[] HomeScreenBody(string scrollBarOption, string scrollBarWidth, string displayType,
            string timeSpan, string password, IList<string> files, char videoBarOption)
        {
            MemoryStream body = new MemoryStream();
            Write(body, Encoding.UTF8.GetBytes(string.Join("~", scrollBarOption, scrollBarWidth, displayType,
                timeSpan, password, files.Count.ToString()) + "~"));
            foreach (string file in files)
            {
                byte[] name = Encoding.UTF8.GetBytes(Path.GetFileName(file));
                byte[] data = File.ReadAllBytes(file);
                Write(body, new byte[4]);
                Write(body, BitConverter.GetBytes(name.Length));
                Write(body, name);
                Write(body, BitConverter.GetBytes(data.Length));
                Write(body, data);
            }
            body.WriteByte((byte)videoBarOption);
            return body.ToArray();
        }

        /// <summary>
        /// Splits a returned document, "name.pdf~", the parameter file and the PDF after their
        /// int32 lengths; false for any other message.
        /// </summary>
        public static bool TryReadDocument(byte[] message, string pdfName, out byte[] parameters, out byte[] pdf)
        {
            parameters = pdf = null;
            byte[] prefix = Encoding.UTF8.GetBytes(pdfName + "~");
            if (message.Length < prefix.Length + 8 || !message.Take(prefix.Length).SequenceEqual(prefix))
            {
                return false;
            }
            int at = prefix.Length;
            parameters = message.Skip(at + 4).Take(BitConverter.ToInt32(message, at)).ToArray();
            at += 4 + parameters.Length;
            pdf = message.Skip(at + 4).Take(BitConverter.ToInt32(message, at)).ToArray();
            return true;
        }

        /// <summary>
        /// Sends "IXSALIA" to the client's discovery port and returns its answer.
        /// </summary>
        public static string Discover(string host, int timeout)
        {
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = timeout;
                byte[] request = Encoding.UTF8.GetBytes("IXSALIA");
                udp.Send(request, request.Length, host, DiscoveryPort);
                System.Net.IPEndPoint from = null;
                return Encoding.UTF8.GetString(udp.Receive(ref from));
            }
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        private static readonly string[] SessionEnds =
            { "RECEIPTRECEIVEDSUCCESS", "RECEIPTRECEIVEDFAILED", "TERMINATESIGNINGSESSIONSUCCESS", "PUSHPDFFAIL" };

        private static bool EndsSession(string reply)
        {
            return SessionEnds.Contains(reply) || reply.StartsWith("ERR") || reply.EndsWith("~SIGNCANCELLED")
                || reply.EndsWith("~SIGNERROR") || reply.EndsWith("~PDOCEXPIRED");
        }

        private static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        public static int Main(string[] args)
        {
            string host = Setting("IXSALIA_CLIENT", "localhost");
            int port = int.Parse(Setting("IXSALIA_PORT", "44300"));
            string authId = Setting("IXSALIA_AUTHID", "ixsaLia-Client-01");
            string command = args.Length > 0 ? args[0] : "";
            if (command == "discover")
            {
                Console.WriteLine(Discover(host, 5000));
                return 0;
            }
            Dictionary<string, string> types = new Dictionary<string, string>
            {
                { "status", "1" }, { "terminate", "4" }, { "terminatehome", "6" }, { "save", "SAVESIGNEDDOC" },
                { "resume", "RESUMESIGNINGSESSION" }, { "close", "CLOSESIGNINGSESSION" }
            };
            using (ClientConnection client = new ClientConnection(host, port, authId, System.Threading.Timeout.Infinite))
            {
                if (types.ContainsKey(command))
                {
                    client.Send(types[command], command);
                    Console.WriteLine(client.ReceiveText());
                }
                else if (command == "homescreen" && args.Length > 1)
                {
                    client.Send("5", HomeScreenBody("2", "", args[1], "0", "", args.Skip(2).ToList(), '1'));
                    Console.WriteLine(client.ReceiveText());
                }
                else if (command == "sign" && args.Length > 3)
                {
                    Sign(client, args[1], File.ReadAllBytes(args[2]), args[3], args.Contains("--reject"));
                }
                else
                {
                    Console.WriteLine("usage: ServerStandIn.exe discover | status | sign <pdf> <parameter xml> <client action> [--reject]"
                        + " | terminate | save | resume | close | homescreen <display type> <files...> | terminatehome");
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// PUSHPDF and PROCEEDFORSIGNING; prints every answer, saves a returned document in the
        /// current folder and sends its receipt, until the session ends.
        /// </summary>
        private static void Sign(ClientConnection client, string pdfPath, byte[] parameters, string clientAction, bool reject)
        {
            string pdfName = Path.GetFileName(pdfPath);
            client.Send("2", PushPdfBody(clientAction, pdfName, Environment.MachineName, parameters, File.ReadAllBytes(pdfPath)));
            Console.WriteLine(client.ReceiveText());
            client.Send("3", pdfName);
            for (byte[] message = client.Receive(); message != null; message = client.Receive())
            {
                byte[] returnedParameters, pdf;
                if (TryReadDocument(message, pdfName, out returnedParameters, out pdf))
                {
                    File.WriteAllBytes("signed-" + pdfName, pdf);
                    File.WriteAllBytes("signed-ParameterSchema.xml", returnedParameters);
                    Console.WriteLine("Document " + pdfName + " returned, " + pdf.Length + " bytes, saved as signed-" + pdfName
                        + " with signed-ParameterSchema.xml:\n" + new StreamReader(new MemoryStream(returnedParameters), true).ReadToEnd());
                    client.Send(reject ? "8" : "7", pdfName);
                    continue;
                }
                string reply = Encoding.UTF8.GetString(message);
                Console.WriteLine(reply);
                if (EndsSession(reply))
                {
                    return;
                }
            }
        }
    }
}
