using System.IO;

namespace elmeLor.Model
{
    /// <summary>
    /// The in-memory stream that the received messages are collected in.
    /// </summary>
    public class MemoryTributary : MemoryStream
    {
    }
}
