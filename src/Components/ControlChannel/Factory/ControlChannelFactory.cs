/*
 * Opens one control channel to a site's gateway. CreateControlChannelClient rejects API versions
 * outside 1 to 4 and sites whose tunnel is not Up. It then disposes any channel it opened earlier
 * and opens a text channel for the site, bridged to a StreamJsonRpc JsonRpc through a
 * JTokenMessageHandler. Gateway calls reach a ControlChannelClientRpcService that forwards them to
 * a new ControlChannelReceiver. The factory keeps the last channel and receiver so that CleanUp,
 * called on the next open or by the owner, disposes them.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Api.Helpers;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Opens the control channel to one site's gateway: a JsonRpc over the device's text channel for
    /// the site, with the gateway's calls going to a ControlChannelReceiver.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory
    {
        /// <summary>
        /// Lowest and highest gateway API versions this client speaks.
        /// </summary>
        private const int MinApiVersion = 1, MaxApiVersion = 4;

        /// <summary>
        /// The gateway's API version, checked against MinApiVersion and MaxApiVersion on every open
        /// and passed to the client.
        /// </summary>
        private readonly int _apiVersion;
        private readonly string _siteId;
        private readonly string _gatewayName;
        /// <summary>
        /// A prefix for the log lines of this channel.
        /// </summary>
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly string _controlChannelUrl;

        /// <summary>
        /// The channel and receiver of the last successful open; CleanUp disposes them and sets
        /// them to null.
        /// </summary>
        private ITextMessageCommunication _communication;
        private ControlChannelReceiver _receiver;

        public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
            ITextMessageCommunicationFactory vpnCommunicationFactory, IRemedyConsumer remedyConsumer,
            ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, string controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _controlChannelUrl = controlChannelUrl;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            // The bounds are inclusive, so versions 1 and 4 are accepted while 0 and 5 throw
            // before anything is opened.
            if (_apiVersion < MinApiVersion || _apiVersion > MaxApiVersion)
            {
                throw new ApiVersionIncompatibleException($"Gateway '{_gatewayName}' speaks API version {_apiVersion}.");
            }

            // The gateway is reached through the site's tunnel, so a site that is not Up fails
            // fast with IOException, as IControlChannelFactory documents.
            if (!IsSiteUp())
            {
                throw new IOException($"The tunnel of site '{_siteId}' is not up.");
            }

            // Runs only after both checks pass, so a rejected open leaves the previous channel
            // untouched.
            CleanUp();
            Log.Info(_debugName.CreateCallerLog($"Opening the control channel to '{_gatewayName}' ({_controlChannelUrl})."));

            var communication = _vpnCommunicationFactory.Create(_siteId, _gatewayName, _controlChannelUrl);
            // Outgoing JSON-RPC messages are written as compact JSON text on the channel.
            var handler = new JTokenMessageHandler(message => communication.Send(message.ToString(Formatting.None)));
            // Each incoming text message is parsed into a JToken and handed to the handler;
            // JToken.Parse throws on text that is not JSON.
            communication.OnMessageReceived += message => handler.Receive(JToken.Parse(message));
            // Completing the handler when the channel closes ends the JsonRpc's reading side.
            communication.OnClosed += handler.Complete;

            var receiver = new ControlChannelReceiver(_debugName, _remedyConsumer, _tokenProvider);
            var rpc = new JsonRpc(handler);
            // The target is added before StartListening, because StreamJsonRpc refuses new targets
            // once listening starts unless configured otherwise. With single-object
            // deserialization, the gateway's params object binds as a whole to the method's one
            // parameter.
            rpc.AddLocalRpcTarget(new ControlChannelClientRpcService(receiver), new JsonRpcTargetOptions { UseSingleObjectParameterDeserialization = true });
            rpc.StartListening();

            // The new channel is stored only after it is fully wired, so a failure earlier leaves
            // the fields null after the CleanUp above.
            _communication = communication;
            _receiver = receiver;
            return new ControlChannelClient(rpc, receiver, _apiVersion, _debugName);
        }

        private bool IsSiteUp()
        {
            // A provider with no status list yet counts as not Up.
            var sites = _siteStatusProvider.Sites;
            if (sites == null)
            {
                return false;
            }

            lock (sites)
            {
                // The lock on the status object is held while the dictionary is read. A missing
                // site id, a null entry, or any status text other than the name of
                // VpnSiteStatus.Up gives false.
                return sites.Statuses.TryGetValue(_siteId, out var status) && status?.Status == nameof(VpnSiteStatus.Up);
            }
        }

        /// <summary>
        /// Null checks make repeated calls harmless, and the receiver is disposed before the
        /// channel.
        /// </summary>
        public void CleanUp()
        {
            _receiver?.Dispose();
            _receiver = null;
            _communication?.Dispose();
            _communication = null;
        }
    }
}
