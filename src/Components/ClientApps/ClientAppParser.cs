/*
 * Turns a gateway's app-update payload into ClientApp records, each tagged with the site that sent
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps
{
    public static class ClientAppParser
    {
        /// <summary>
        /// One client app per entry of the gateway's app-update, tagged with the site.
        /// </summary>
        public static List<ClientApp> ParseSiteApps(string siteName, string siteShortName, AppsContract apps)
        {
            // Null apps, or a null dictionary, give an empty list, and entries with a null value
            // are skipped. The dictionary key becomes the Id, so an entry keyed "mail" with name
            // "Mail" becomes Id "mail", Name "Mail".
            return (apps?.Apps ?? new Dictionary<string, AppContract>())
                .Where(app => app.Value != null)
                .Select(app => new ClientApp
                {
                    Id = app.Key,
                    Name = app.Value.Name,
                    Url = app.Value.Url,
                    SiteName = siteName,
                    SiteShortName = siteShortName
                })
                .ToList();
        }
    }
}
