using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public delegate void VpnDriverSettingsChangedDelegate(SessionDetailsContract sessionDetails);

    /// <summary>
    /// Deploys the session's sites to the VPN device with the VPN certificate and CA, hands the
    /// device's site status to the site status provider and reports the session details
    /// (connected when a site is up, the allocated addresses) when they change.
    /// </summary>
    public class VpnDriverLogic : IDisposable
    {
        private readonly IVpnDevice _device;
        private readonly ICertificateProvider _certificateProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly object _lock = new object();

        private string _deployedJson;
        private Exception _deployFailure;
        private bool _connected;
        private string _ip4;
        private string _ip6;
        private SessionDetailsContract _sessionDetails = new SessionDetailsContract();

        public event VpnDriverSettingsChangedDelegate OnVpnDriverSettingsChanged;

        public VpnDriverLogic(IVpnDevice device, ICertificateProvider certificateProvider, SiteStatusProvider siteStatusProvider)
        {
            _device = device;
            _certificateProvider = certificateProvider;
            _siteStatusProvider = siteStatusProvider;
            _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        }

        /// <summary>
        /// Idle with nothing deployed, Working while a deployment is being applied, Running after.
        /// </summary>
        public LogicStatus Status { get; private set; } = LogicStatus.Idle;

        /// <summary>
        /// Throws VpnDriverMalfunctionException when the device failed to take the last deployment.
        /// </summary>
        public void Process(Time currentTime)
        {
            Exception failure;
            lock (_lock)
            {
                failure = _deployFailure;
                _deployFailure = null;
            }
            if (failure != null)
            {
                throw new VpnDriverMalfunctionException(failure.Message);
            }

            var json = _siteStatusProvider.DeploymentJson;
            var certificate = _certificateProvider.VpnCertificate;
            if (Status != LogicStatus.Working && json != null && json != _deployedJson && certificate != null)
            {
                Deploy(json, Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12)), _certificateProvider.CaCertificate);
            }

            SessionDetailsContract sessionDetails;
            lock (_lock)
            {
                sessionDetails = new SessionDetailsContract { Connected = _connected, Ip4 = _ip4, Ip6 = _ip6 };
            }
            if (sessionDetails.Connected != _sessionDetails.Connected || sessionDetails.Ip4 != _sessionDetails.Ip4 || sessionDetails.Ip6 != _sessionDetails.Ip6)
            {
                _sessionDetails = sessionDetails;
                OnVpnDriverSettingsChanged?.Invoke(sessionDetails);
            }
        }

        public void Dispose()
        {
            _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
            _device.Logout();
            Status = LogicStatus.Idle;
        }

        /// <summary>
        /// The device returns from Deploy once a site has its tunnel, so it runs on its own thread.
        /// </summary>
        private void Deploy(string json, string p12, string ca)
        {
            Status = LogicStatus.Working;
            _deployedJson = json;
            new Thread(() =>
            {
                try
                {
                    _device.Deploy(json, p12, ca);
                }
                catch (Exception e)
                {
                    Log.Error($"Deployment failed: {e.Message}");
                    lock (_lock)
                    {
                        _deployFailure = e;
                    }
                }
                Status = LogicStatus.Running;
            }) { IsBackground = true }.Start();
        }

        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            _siteStatusProvider.UpdateSiteStatus(sites);
            lock (_lock)
            {
                _connected = sites.Statuses.Values.Any(status => status.Status == VpnSiteStatus.Up.ToString());
                _ip4 = ip4;
                _ip6 = ip6;
            }
        }
    }
}
