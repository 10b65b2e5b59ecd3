/*
 * A password-expiry notice; the lifecycle logic passes Message and Expires, unchanged, to a
 * PasswordExpirationAction.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Message = message;
            Expires = expires;
        }

        public string Message { get; }

        public string Expires { get; }
    }
}
