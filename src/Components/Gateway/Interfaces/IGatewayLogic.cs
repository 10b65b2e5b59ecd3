using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
	/// <summary>
	/// Keeps the control channel to one gateway signed in; driven by Process each tick.
	/// </summary>
	public interface IGatewayLogic : IDisposable
	{
		bool IsConnected { get; }

		string GatewayName { get; }

		void AddTimeoutBuffer(int timeout);

		void ChangeTimeoutBehavior(Timeout.Behavior behavior);

		void ForceReconnect();

		void Process(Time currentTime);
	}
}
