using System;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// The claims token must be renewed with the user; OnRenewed runs once the user has answered.
    /// </summary>
    public class TokenRenewalConsumable : IConsumable
    {
        public TokenRenewalConsumable(Action onRenewed)
        {
            OnRenewed = onRenewed;
        }

        public Action OnRenewed { get; }
    }
}
