// Stand-in for WPF's PresentationFramework, which Mono lacks: only the property that the client
// reads. This machine is no Tablet PC.
namespace System.Windows
{
    public static class SystemParameters
    {
        public static bool IsTabletPC
        {
            get { return false; }
        }
    }
}
