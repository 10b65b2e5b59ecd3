using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Keeps what is pending for the user. A token renewal stays pending until TokenRenewalResult reports success.
    /// </summary>
    public class UserActionLifeCycleLogic
    {
        private readonly List<IConsumable> _pending = new List<IConsumable>();

        public virtual void Consume(IConsumable consumable)
        {
            lock (_pending)
            {
                _pending.Add(consumable);
            }
        }

        /// <summary>
        /// Null: the renewal succeeded and leaves; otherwise the error is shown with the renewal.
        /// </summary>
        public virtual void TokenRenewalResult(ErrorMessage errorMessage)
        {
            lock (_pending)
            {
                if (errorMessage == null)
                {
                    _pending.RemoveAll(c => c is TokenRenewalConsumable);
                }
            }
        }
    }
}
