using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using PDFSigningClientApp.Dto;

namespace elmeLor.Signing
{
    /// <summary>
    /// Accepts the server's TCP connections on every address, secures each one with TLS as the
    /// server and hands the stream on to the callback, each connection on a thread of its own.
    /// </summary>
    public class SecureTCPListener
    {
        private readonly int _port;
        private readonly X509Certificate _serverCertificate;
        private readonly SecureConnectionResultsCallback _callback;

        public SecureTCPListener(int port, X509Certificate serverCertificate, SecureConnectionResultsCallback callback)
        {
            _port = port;
            _serverCertificate = serverCertificate;
            _callback = callback;
        }

        /// <summary>
        /// The address of the server that opened the latest connection.
        /// </summary>
        public string ServerAddress { get; private set; }

        /// <summary>
        /// Starts accepting on a foreground thread, so that the client keeps serving.
        /// </summary>
        public void StartListening()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, _port);
            listener.Start();
            new Thread(() => AcceptConnections(listener)).Start();
        }

        private void AcceptConnections(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException ex)
                {
                    _callback(this, new SecureConnectionResults(ex));
                    continue;
                }
                ServerAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                new Thread(() => Authenticate(client)) { IsBackground = true }.Start();
            }
        }

        private void Authenticate(TcpClient client)
        {
            SecureConnectionResults results;
            try
            {
                SslStream stream = new SslStream(client.GetStream(), false);
                stream.AuthenticateAsServer(_serverCertificate);
                results = new SecureConnectionResults(stream);
            }
            catch (Exception ex)
            {
                client.Close();
                results = new SecureConnectionResults(ex);
            }
            _callback(this, results);
        }
    }
}
