namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// What a sign-in leaves for the user to see.
    /// </summary>
    public class PostAuthenticationResponse
    {
        public PasswordWarning PasswordWarning { get; set; }
    }
}
