namespace Shared.Openssl
{
    /// <summary>
    /// Result of opening a tunnel. The certificate and name errors are permanent; any other error
    /// is retried.
    /// </summary>
    public enum SslErrorCode : uint
    {
        NO_ERROR = 0,
        ERR_CONNECT_ERROR = 1,
        ERR_CONNECT_CLIENT_CERT_ERROR = 2,
        ERR_CONNECT_CA_CERT_ERROR = 3,
        ERR_CONNECT_NAME_ERROR = 4
    }
}
