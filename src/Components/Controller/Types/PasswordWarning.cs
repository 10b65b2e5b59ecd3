namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarning
    {
        public string Message { get; set; }

        /// <summary>
        /// When the password expires (ISO 8601).
        /// </summary>
        public string Expires { get; set; }
    }
}
