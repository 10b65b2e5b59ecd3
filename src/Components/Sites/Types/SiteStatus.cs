namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Tunnel status of one site: the gateway id, host and address in use, a VpnSiteStatus name and
    /// the last SslErrorCode.
    /// </summary>
    public class SiteStatus
    {
        public string GatewayId { get; set; }

        public string Host { get; set; }

        public string Ip { get; set; }

        public string Status { get; set; }

        public uint ErrorCode { get; set; }
    }
}
