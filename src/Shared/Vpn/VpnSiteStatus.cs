namespace Shared.Vpn
{
    /// <summary>
    /// Tunnel states of a site; the member names are the status strings of SiteStatus.Status.
    /// </summary>
    public enum VpnSiteStatus
    {
        disconnected,
        Down,
        Connected,
        Up
    }
}
