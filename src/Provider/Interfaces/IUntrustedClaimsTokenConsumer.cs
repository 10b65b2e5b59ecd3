using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Source of the device claims (untrusted claims token) sent to the gateways.
    /// </summary>
    public interface IUntrustedClaimsTokenConsumer
    {
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;
    }
}
