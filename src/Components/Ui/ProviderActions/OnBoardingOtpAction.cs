using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
	/// <summary>
	/// This is a complementary Otp Action for OnBoarding, this action is exclusively sent until the User complete the
	/// validation
	/// </summary>
	[DataContract(Name = "OnBoardingOtpAction", Namespace = "")]
	public class OnBoardingOtpAction : OnboardingLoginAction
	{
		
		/// <summary>
		/// Important data:
		/// 1) As the User never is authenticated as it's a non-existent identity, this field might be empty until the
		/// never has completed the on-boarding steps.
		/// 2) The property is ignored by Windows Client (probably is always empty)
		/// 3) The role use to complete the on-boarding is the "Kind of hardcoded"
		/// 4) On "Client Profile" the "Username" is pre-filled to not being empty
		/// </summary>
		[DataMember(Name = "message", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "message", NullValueHandling = NullValueHandling.Ignore)]
		public string Message { get; set; }
		
		
		/// <summary>
		/// Onboarding seed data; each field is left out of output when null.
		/// </summary>
		[DataMember(Name = "secret", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "secret", NullValueHandling = NullValueHandling.Ignore)]
		public string Secret { get; set; }
		
		[DataMember(Name = "barcode", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "barcode", NullValueHandling = NullValueHandling.Ignore)]
		public string Barcode { get; set; }
		
		[DataMember(Name = "otpAuthUrl", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "otpAuthUrl", NullValueHandling = NullValueHandling.Ignore)]
		public string OtpAuthUrl { get; set; }
		
		/// <summary>
		/// Push, FIDO2 and the PIN flag are left out of output when false.
		/// </summary>
		[DataMember(Name = "push", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "push", NullValueHandling = NullValueHandling.Ignore)]
		public bool Push { get; set; }
		
		[DataMember(Name = "fido2", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "fido2", NullValueHandling = NullValueHandling.Ignore)]
		public bool FIDO2 { get; set; }
		
		[DataMember(Name = "fido2PinRequired", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "fido2PinRequired", NullValueHandling = NullValueHandling.Ignore)]
		public bool FIDO2PinRequired { get; set; }
		
		/// <summary>
		// Important hack:
		// It's important to send a "waiting push" action to retrieve the signal of the "push message sent (so C#
		// Client will start the task to wait in a loop the push response), so always after the first
		// q/otp + push received (if so) will send both so the same q/otp image is display + "Waiting for your
		// response"
		// </summary>
		[DataMember(Name = "waitingPush", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "waitingPush", NullValueHandling = NullValueHandling.Ignore)]
		public bool WaitingPush { get; set; }
		
		/// <summary>
		/// Extra error text shown with the one-time code screen; left out when null.
		/// </summary>
		[DataMember(Name = "extraErrorMessage", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "extraErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
		public ErrorMessage ExtraErrorMessage { get; set; }
		
		/// <summary>
		/// Controller return "null", until the user has inputted some value and then is the actual value, no empty
		/// string "" on the json response
		/// </summary>
		
		[DataMember(Name = "otp", EmitDefaultValue = false)] 
		public string Otp { get; set; }
		
		/// <summary>
		/// Null until the user enters a PIN, then sent as entered.
		/// </summary>
		[DataMember(Name = "fido2Pin", EmitDefaultValue = false)]
		[JsonProperty(PropertyName = "fido2Pin", NullValueHandling = NullValueHandling.Ignore)]
		public string Fido2Pin { get; set; }
	}
}
