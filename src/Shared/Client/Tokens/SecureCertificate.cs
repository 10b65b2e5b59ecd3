using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A client certificate of the store as the UI lists it: Id is the thumbprint the UI sends back.
    /// </summary>
    [DataContract]
    public class SecureCertificate
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
