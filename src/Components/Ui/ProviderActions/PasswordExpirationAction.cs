/*
 * User action that warns of credential expiry, always under the fixed id password-expiration. The
 * expiration timestamp is kept as the given string without being parsed.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
	/// <summary>
	/// Action to inform user about credentials expiration.
	/// </summary>
	public class PasswordExpirationAction : UserAction
	{
		private const string FixedId = "password-expiration";

		public string ExpirationTimestamp { get; }

		public PasswordExpirationAction(string message, string expirationTimestamp) : base(FixedId, message, null)
		{
			ExpirationTimestamp = expirationTimestamp;
		}

		public override string ToString()
		{
			return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
		}
		
		public override string Type => "passwordExpiration";
	}
}
