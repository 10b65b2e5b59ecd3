using System.Runtime.InteropServices;

namespace Shared.Openssl
{
    /// <summary>
    /// Error returned by the tunnel shim's connect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct OpenSslError
    {
        public SslErrorCode error_code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string error_text;
    }
}
