using System;
using Newtonsoft.Json.Linq;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A controller identity provider; its subclass supplies the credentials of its kind to the sign-in request.
    /// </summary>
    public class IdentityProvider
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Display name, as the controller lists it. Case sensitive.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Second factor the controller asks of a new device (null: none).
        /// </summary>
        public string OnBoarding { get; set; }

        /// <summary>
        /// The external sign-in page the controller redirected to (SeeOther).
        /// </summary>
        public string SeeOtherLocation { get; private set; }

        /// <summary>
        /// True when a new claims token cannot be had without the user.
        /// </summary>
        public virtual bool RequireUiAction => true;

        public virtual string AuthenticationFailureMessage => DisplayMessages.LoginFailed;

        /// <summary>
        /// The user part of the on-boarding cookie key; null when the user is not known before sign-in.
        /// </summary>
        public virtual string CreateDistinguishedOnBoardingCookieKey()
        {
            return null;
        }

        /// <summary>
        /// Drops one-shot sign-in material once it has been used.
        /// </summary>
        public virtual void DiscardToken()
        {
        }

        public void SeeOther(string location)
        {
            SeeOtherLocation = location;
        }

        /// <summary>
        /// Writes the provider name and its credentials into a sign-in request.
        /// </summary>
        public virtual void AddCredentials(JObject request)
        {
            request["provider"] = Name;
        }
    }
}
