using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// An app a gateway publishes, with the site it belongs to; shown to the user as a shortcut.
    /// </summary>
    [DataContract]
    public class ClientApp
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "siteName")]
        public string SiteName { get; set; }

        [DataMember(Name = "siteShortName")]
        public string SiteShortName { get; set; }
    }
}
