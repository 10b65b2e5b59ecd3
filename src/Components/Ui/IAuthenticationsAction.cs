/*
 * Login action that also carries the remember-me and stored-credentials choices.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public interface IAuthenticationsAction : ILoginAction
    {
        bool RememberMe { get; }
        bool UseStoredCredentials { get; }
    }
}
