/*
 * An immutable username and password pair, as FileSecureStorage keeps and returns it.
 */
namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }

        public string Password { get; }
    }
}
