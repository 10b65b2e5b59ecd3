/*
 * Credentials login action. Submit stores the username, password and flags, then SubmitWithLinks
 * sets the navigation flags and starts processing. ServiceResponse fills the action from the
 * configuration manager's stored credentials.
 */
using System.Runtime.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "CredentialsLoginAction", Namespace = "")]
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }

        public void Submit(string username, string password, bool rememberMe, bool gotoSetup = false, bool useStoredCredentials = false)
        {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            UseStoredCredentials = useStoredCredentials;
            SubmitWithLinks(gotoSetup);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Credentials creds = configurationManager.GetCredentials();
            // Remember-me is forced on here, while gotoSetup and useStoredCredentials keep their
            // false defaults.
            Submit(creds.Username, creds.Password, true);
        }
    }
}
