using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's reason call.
    /// </summary>
    [DataContract]
    public class ReasonContract : RemedyContract
    {
    }
}
