/*
 * Serializable record naming a site's gateway under the member names id, site-id and gw-id, where
 * the id member always holds the fixed value set in the constructor.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
	[DataContract]
	public class DisconnectedGateway
	{
		[DataMember(Name = "id")] public readonly string ConfigId;
		[DataMember(Name = "site-id")] public readonly string SiteId;
		[DataMember(Name = "gw-id")] public readonly string GatewayId;

		public DisconnectedGateway(string siteId, string gatewayId)
		{
			ConfigId = "staticid";
			SiteId = siteId;
			GatewayId = gatewayId;
		}
	}
}
