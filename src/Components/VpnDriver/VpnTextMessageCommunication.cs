/*
 * Adapts the device's control channel to one site's text messages. Outgoing strings are parsed as
 * JSON and sent tagged with the site id. Incoming device events are filtered by site and
 * serialized back to text. The constructor subscribes to the device and Dispose unsubscribes, so
 * an instance that is not disposed keeps receiving device events.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The JSON-RPC messages of one site's tunnel. Replies to the device's own re-login (id
    /// 13377331) are not passed on.
    /// </summary>
    public class VpnTextMessageCommunication : ITextMessageCommunication
    {
        private const string DeviceLoginId = "13377331";

        private readonly IVpnDevice _device;
        private readonly string _siteId;

        public event TextMessageReceivedDelegate OnMessageReceived;

        public event TextCommunicationClosedDelegate OnClosed;

        public VpnTextMessageCommunication(IVpnDevice device, string siteId)
        {
            _device = device;
            _siteId = siteId;
            _device.OnControlChannelMessageReceived += HandleMessage;
            _device.OnControlChannelErrorReceived += HandleError;
        }

        public void Send(string message)
        {
            try
            {
                // JToken.Parse throws on text that is not JSON, and that exception is not caught
                // here.
                _device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = _siteId, Message = JToken.Parse(message) });
            }
            catch (KeyNotFoundException)
            {
                // A KeyNotFoundException from the device is turned into an IOException that names
                // the site.
                throw new IOException($"Site '{_siteId}' has no tunnel");
            }
        }

        public void Dispose()
        {
            _device.OnControlChannelMessageReceived -= HandleMessage;
            _device.OnControlChannelErrorReceived -= HandleError;
        }

        private void HandleMessage(string site, object message)
        {
            // A message is dropped if it is for another site, is not a JSON object, or carries the
            // device login id. An object with no id still passes, because null never equals the
            // constant.
            if (site == _siteId && message is JObject json && json["id"]?.ToString() != DeviceLoginId)
            {
                // Formatting.None gives the listener a single-line string.
                OnMessageReceived?.Invoke(json.ToString(Formatting.None));
            }
        }

        private void HandleError(string siteId)
        {
            if (siteId == _siteId)
            {
                // An error on this site closes the channel, but Dispose is still needed to
                // unsubscribe.
                OnClosed?.Invoke();
            }
        }
    }
}
