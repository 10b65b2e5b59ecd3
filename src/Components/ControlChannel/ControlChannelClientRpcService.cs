/*
 * Exposes the JSON-RPC methods the gateway calls on the client and passes each notification to an
 * IControlChannelRemedyEvents receiver. Each remedy and token method turns its JToken into a
 * contract through ConvertToContract. When that yields null, it logs a warning and returns;
 * otherwise it builds the matching domain object and calls the receiver's handler. Remedy names
 * are chosen by ParseRemedyName, and the app-update method takes a JObject and turns it into a
 * dictionary of apps.
 */
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// The attribute string is the method name on the wire: renaming the C# method leaves it
        /// unchanged, but changing the string changes which incoming call reaches this method.
        /// </summary>
        [JsonRpcMethod("display-message")]
        public void DisplayMessage(JToken token)
        {
            if (!ConvertToContract(token, out DisplayMessageContract contract))
            {
                return;
            }

            Log.Debug($"Display Message '{contract.Message}'");
            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication")]
        public void OtpAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out OtpContract contract))
            {
                return;
            }

            Log.Debug($"On Otp '{contract.ProviderId}'");
            // ProviderId is converted with new Guid here, while the password handler passes its
            // ProviderId on unchanged.
            _receiver.HandleOtp(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication")]
        public void PasswordAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out PasswordAuthenticationContract contract))
            {
                return;
            }

            Log.Debug($"On EnterPassword '{contract.Message}'");
            _receiver.HandleEnterPassword(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("reason")]
        public void Reason(JToken token)
        {
            if (!ConvertToContract(token, out ReasonContract contract))
            {
                return;
            }

            Log.Debug($"On Reason '{contract.Message}'");
            // Reason remedies carry no provider, so Guid.Empty fills the provider slot of
            // RemedyProperties.
            _receiver.HandleReason(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification")]
        public void TokenRenewalNotification(JToken token)
        {
            if (!ConvertToContract(token, out TokenRenewalNotificationContract contract))
            {
                return;
            }

            Log.Debug($"On Token renewal notification '{contract.Id}'");
            // TimeLeft travels with the id so that the receiver can pass both to the token
            // provider.
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation")]
        public void TokenRevocation(JToken token)
        {
            if (!ConvertToContract(token, out TokenRevocationContract contract))
            {
                return;
            }

            Log.Debug($"On Token revocation notification '{contract.Id}'");
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed")]
        public void SessionRemoved(JToken token)
        {
            if (!ConvertToContract(token, out SessionRemovedContract contract))
            {
                return;
            }

            Log.Debug($"On Session removed notification '{contract.Reason}'");
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        [JsonRpcMethod("app-update")]
        public void AppUpdate(JObject apps)
        {
            // The JSON is built only when debug logging is enabled; otherwise the string would be
            // made and then discarded.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }

            // Each top-level property name becomes a dictionary key, and its value is deserialized
            // as an AppContract; an object with properties a and b gives two entries keyed a and
            // b.
            var dictionary = apps.ToObject<Dictionary<string, AppContract>>();
            _receiver.HandleAppUpdate(new AppsContract { Apps = dictionary });
        }

        /// <summary>
        /// Name is preferred, with a fallback to DisplayName when Name is null or empty; if both
        /// are empty, DisplayName is returned as it is.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            return !String.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
        }

        /// <summary>
        /// Only a null result counts as failure, as when the token is a JSON null. Exceptions
        /// thrown by ToObject are not caught here and leave the calling RPC method.
        /// </summary>
        private static bool ConvertToContract<T>(JToken token, out T convertedContract)
        {
            convertedContract = token.ToObject<T>();
            if (convertedContract != null)
            {
                return true;
            }

            Log.Warn("Failed to convert remedy contract.");
            return false;
        }
    }
}
