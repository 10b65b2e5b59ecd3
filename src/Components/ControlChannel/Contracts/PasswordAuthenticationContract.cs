using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's password-authentication call.
    /// </summary>
    [DataContract]
    public class PasswordAuthenticationContract : RemedyContract
    {
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }
    }
}
