using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Abstract action class featuring the action logic, metadata and base functionality
    /// </summary>
    [KnownType(typeof(AuthenticationLoginAction))]
    [KnownType(typeof(CredentialsLoginAction))]
    [KnownType(typeof(CertificateLoginAction))]
    [KnownType(typeof(SamlLoginAction))]
    [KnownType(typeof(OtpAction))]
    [KnownType(typeof(PasswordExpirationAction))]
    [KnownType(typeof(ReasonAction))]
    [KnownType(typeof(SystemInformationAction))]
    [KnownType(typeof(OtpSeedInformationAction))]
    [KnownType(typeof(UnsupportedShortcutAction))]
    [KnownType(typeof(RenewUserAction))]
    [KnownType(typeof(RenewCredentialsAction))]
    [KnownType(typeof(RenewSamlTokenAction))]
    [KnownType(typeof(RenewCertificateAction))]
    [KnownType(typeof(MessageOfTheDayAction))]
    [KnownType(typeof(NewClientUpdateAction))]
    [KnownType(typeof(OnBoardingOtpAction))]
    public abstract class UserAction : ProcessingAction, IUserAction
    {
        /// <summary>
        /// Response type (discriminator)
        /// </summary>
        public abstract string Type { get; }

        /// <summary>
        /// Id that will be sent as response when done.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false, IsRequired = false)]
        public string Id { get; set; }

        /// <summary>
        /// Informational message (optional).
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        /// <summary>
        /// Source tag where action originated from.
        /// </summary>
        [DataMember(Name = "source", EmitDefaultValue = false)]
        public string Source { get; set; }

        /// <summary>
        /// Used for a scenario where user has successfully updated password.
        /// Client should display checkmark instead of regular background image
        /// to signal a successful update.
        /// </summary>
        [DataMember(Name = "showSuccessfulCheck", EmitDefaultValue = false)]
        public bool ShowSuccessfulCheck { get; set; }

        /// <summary>
        /// Used to display a fullscreen background instead of the main view's contents
        /// </summary>
        [DataMember(Name = "showFullscreen", EmitDefaultValue = false)]
        public bool ShowFullscreen { get; set; }

        /// <summary>
        /// Action that the client should prioritize showing on top of the other running actions
        /// </summary>
        public bool Prioritized { get; }

        /// <summary>
        /// Prioritized can be set only here; it has no setter.
        /// </summary>
        protected UserAction(string id, string message, string source, bool prioritized = false)
        {
            Id = id;
            Message = message;
            Source = source;
            Prioritized = prioritized;
        }
    }
}
