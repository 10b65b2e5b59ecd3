using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn
{
    /// <summary>
    /// Raised with the live status table of all sites and the addresses allocated to the client.
    /// </summary>
    public delegate void OnProxySiteStatusChangedDelegate(Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6);

    /// <summary>
    /// Raised with the site name and the parsed JSON-RPC message a gateway sent on its control channel.
    /// </summary>
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, object message);

    /// <summary>
    /// Raised with the site name when a control channel message could not be sent.
    /// </summary>
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// The VPN device: takes a deployment of sites, keeps a tunnel to a gateway of each and carries
    /// the gateways' control channels.
    /// </summary>
    public interface IVpnDevice
    {
        string Ip4 { get; }

        string Ip6 { get; }

        event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        bool WritePacket(byte[] pkt, int len);

        void Deploy(string deploymentJson, string p12, string ca);

        void Logout(bool undeploy = true);

        void Restart();

        void SendToServer(VpnDriverControlChannelMessageContract contract);
    }
}
