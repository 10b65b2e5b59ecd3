using System;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// One UI request: it holds the contract and applies it, through the connection's incoming logic, to the
    /// action center.
    /// </summary>
    public abstract class EmpowerContractLogic<TContract>
    {
        protected TContract Contract { get; }

        private readonly Action<EmpowerIncomingContractLogic> _apply;

        /// <summary>
        /// <paramref name="apply"/> is the request's effect; a request with a result of its own overrides
        /// <see cref="Process"/> instead.
        /// </summary>
        protected EmpowerContractLogic(TContract contract, Action<EmpowerIncomingContractLogic> apply = null)
        {
            Contract = contract;
            _apply = apply;
        }

        /// <summary>
        /// Applies the request and returns the JSON-RPC result, true once done.
        /// </summary>
        public virtual object Process(EmpowerIncomingContractLogic incoming)
        {
            _apply(incoming);
            return true;
        }
    }
}
