/*
 * One-time-password prompt action that covers typed codes, push approval, and FIDO2 with or
 * without a PIN. It serializes the enrollment data (secret, barcode, URL), the RADIUS state and
 * the timeout. It holds push and FIDO2 background tasks that are excluded from serialization.
 * StopTask sets the tasks' cancel flags, and ActionCenter.CleanUp calls it before it discards
 * actions. Type picks the response tag from the FIDO2, PIN and push flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
	[DataContract(Name = "OtpAction", Namespace = "")]
	public class OtpAction : UserAction
	{
		public RemedyProperties RemedyProperties { get; }

		/// <summary>
		/// Keeps the constructor's message unchanged even if Message is changed later.
		/// </summary>
		public string OriginalMessage { get; }

		

		/// <summary>
		/// The JSON names here are PascalCase while the DataMember names are camelCase, so the two
		/// serializers write different property names. For example, OtpUrl appears as otpAuthUrl in
		/// data-contract output.
		/// </summary>
		[JsonProperty(PropertyName = "Secret", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "secret", EmitDefaultValue = false)]
		public string Secret { get; set; }

		[JsonProperty(PropertyName = "Barcode", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "barcode", EmitDefaultValue = false)]
		public string Barcode { get; set; }

		[JsonProperty(PropertyName = "OtpUrl", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "otpAuthUrl", EmitDefaultValue = false)]
		public string OtpUrl { get; set; }

		[JsonProperty(PropertyName = "RadiusState", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "radiusState", EmitDefaultValue = false)]
		public string RadiusState { get; set; }

		/// <summary>
		/// An int is never null, so NullValueHandling.Ignore never drops it from JSON and a zero
		/// timeout is still written there. Only the data-contract output omits zero.
		/// </summary>
		[JsonProperty(PropertyName = "Timeout", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "timeout", EmitDefaultValue = false)]
		public int Timeout { get; set; }

		[JsonProperty(PropertyName = "Push", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "push", EmitDefaultValue = false)]
		public bool Push { get; set; }

		[JsonProperty(PropertyName = "Fido2", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "fido2", EmitDefaultValue = false)]
		public bool FIDO2 { get; set; }

		[JsonProperty(PropertyName = "Fido2PinRequired", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "fido2PinRequired", EmitDefaultValue = false)]
		public bool FIDO2PinRequired { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		public PushOtpTask PushTask { get; set; }

		[IgnoreDataMember]
		[JsonProperty(PropertyName = "SendPassword", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "sendPassword", EmitDefaultValue = false)]
		public bool SendPassword { get; set; }

		
		[JsonProperty(PropertyName = "ExtraErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
		[DataMember(Name = "extraErrorMessage", EmitDefaultValue = false)]
		public ErrorMessage ExtraErrorMessage { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		public FIDO2OtpTask FIDO2Task { get; set; }
		
		/// <summary>
		/// Controller return "null", until the user has inputted some value and then is the actual value, no empty
		/// string "" on the json response
		/// </summary>
		[DataMember(Name = "fido2Pin", EmitDefaultValue = false)]
		public string Fido2Pin { get; set; }
		
		[DataMember(Name = "otp", EmitDefaultValue = false)]
		public string Otp { get; set; }

		public OtpAction(string id, string message, RemedyProperties remedyProperties) : base(id, message,
			remedyProperties.DisplayName)
		{
			RemedyProperties = remedyProperties;
			OriginalMessage = message;
		}

		public override string ToString()
		{
			return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
		}

		/// <summary>
		/// Returns only the inherited ErrorMessage, filtered through HasError, so the list is empty
		/// when that message is null or blank. ExtraErrorMessage is not included.
		/// </summary>
		public override List<ErrorMessage> GetErrorMessages()
		{
			return ErrorMessage.CreateErrorMessagesList(ErrorMessage);
		}

		/// <summary>
		/// Clears ExtraErrorMessage as well, after the base class has cleared its own messages.
		/// </summary>
		public override void RemoveErrorMessages()
		{
			base.RemoveErrorMessages();
			ExtraErrorMessage = null;
		}

		/// <summary>
		/// Cancels the push task <see cref="PushTask"/> and the FIDO2 task <see cref="FIDO2Task"/> when present
		/// </summary>
		public void StopTask()
		{
			// The null checks let StopTask run before any task has started. The tasks are only
			// flagged, not detached from the action.
			if (PushTask != null)
			{
				PushTask.Canceled = true;
			}

			if (FIDO2Task != null)
			{
				FIDO2Task.Canceled = true;
			}
		}
		
		/// <summary>
		/// FIDO2 takes precedence over push. For example, FIDO2 true, Push true and PIN not
		/// required gives mfaFido2, and all flags false gives mfaCode.
		/// </summary>
		public override string Type => FIDO2 ? FIDO2PinRequired ? "mfaFido2Pin" : "mfaFido2": Push ? "mfaPush" : "mfaCode";
	}
}
