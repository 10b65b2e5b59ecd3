using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's otp-authentication call; ProviderId is the identity provider's GUID as text.
    /// </summary>
    [DataContract]
    public class OtpContract : RemedyContract
    {
        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
