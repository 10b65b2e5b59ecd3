using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Grouped actions related to the login into Evsatix SDP
    /// </summary>
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        /// <summary>
        /// Both flags are dropped from output when false, so the UI sees them only when set.
        /// </summary>
        [JsonProperty(PropertyName = "gotoSetup", NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(Name = "gotoSetup", EmitDefaultValue = false, IsRequired = false)]
        public bool GoToSetup { get; set; }
        
        [JsonProperty(PropertyName = "gotoLogin", NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(Name = "gotoLogin", EmitDefaultValue = false, IsRequired = false)]
        public bool GoToLogin { get; set; }
        
        /// <summary>
        /// Alias of Processing, so setting it false also raises OnProcessingDone.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Authenticating { get => Processing; set => Processing = value; }
       
        
        
         /// <summary>
        /// Get the first <see cref="ErrorMessage"/> from the available on <see cref="GetErrorMessages"/>
        /// </summary>
        public ErrorMessage GetErrorMessage()
        {
            // Returns null when there are no error messages.
            return GetErrorMessages().FirstOrDefault();
        }

        /// <summary>
        /// Flags are set before processing starts so the submitted state already includes them.
        /// </summary>
        public void SubmitWithLinks(bool goToSetup, bool goToLogin = false)
        {
            GoToSetup = goToSetup;
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }
        
        /// <summary>
        /// PLAP implementation
        /// </summary>
        public void PlapResponse(IConfiguratorManager configurationManager)
        {
            // Same path as the service response.
            ServiceResponse(configurationManager);
        }

        /// <summary>
        /// Needed to be virtual, as the other action are not LoginRequired, but is needed for the ones extending this
        /// class
        /// </summary>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // Default for providers that cannot answer from stored configuration.
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
