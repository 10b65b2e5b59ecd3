using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's token-renewal-notification call: token id and seconds left.
    /// </summary>
    [DataContract]
    public class TokenRenewalNotificationContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "timeLeft")]
        public int TimeLeft { get; set; }
    }
}
