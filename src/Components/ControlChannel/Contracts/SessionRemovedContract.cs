using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's session-removed call.
    /// </summary>
    [DataContract]
    public class SessionRemovedContract
    {
        [DataMember(Name = "reason")]
        public string Reason { get; set; }
    }
}
