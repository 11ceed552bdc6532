using System;
using System.Net.Security;

namespace PDFSigningClientApp.Dto
{
    /// <summary>
    /// What the listener hands on for one incoming connection: the authenticated stream, or the
    /// exception that ended accepting or authenticating it.
    /// </summary>
    public class SecureConnectionResults
    {
        public SecureConnectionResults(SslStream secureStream)
        {
            SecureStream = secureStream;
        }

        public SecureConnectionResults(Exception asyncException)
        {
            AsyncException = asyncException;
        }

        public Exception AsyncException { get; private set; }

        public SslStream SecureStream { get; private set; }
    }
}
