using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A ringfence rule of the authorization data, passed to the UI as the controller sent it.
    /// </summary>
    [DataContract]
    public class RingfenceRuleContract
    {
    }
}
