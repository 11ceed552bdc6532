using elmeLor.Model;
using elmeLor.Signing;
using PDFSigningClientApp.Dto;

namespace elmeLor
{
    /// <summary>
    /// Signature for callbacks that report the results of a secure connection to the sender.
    /// </summary>
    public delegate void SecureConnectionResultsCallback(object sender,
                        SecureConnectionResults args);
}
