using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
	/// <summary>
	/// Action to inform the user about a new Evsatix SDP client update.
	/// </summary>
	[DataContract(Name = "NewClientUpdateAction", Namespace = "")]
	public class NewClientUpdateAction : UserAction
	{
		private const string FixedId = "new-client-update";

		[DataMember] public string UpdateLink { get; set; }

		[DataMember] public bool RedHatSeven { get; set; }

		[DataMember] public bool IsDownloading { get; set; }
		
		[DataMember] public bool IsInformed { get; set; }
		
		public override string Type => "clientNewUpdate";

		/// <summary>
		/// Prioritized with no message or source; ActionCenter keeps only one update action at a
		/// time.
		/// </summary>
		public NewClientUpdateAction() : base(FixedId, null, null, true)
		{
		}
	}
}
