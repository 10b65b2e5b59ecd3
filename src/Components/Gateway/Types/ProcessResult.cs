namespace Shared.Client.Logic.Components.Gateway.Types
{
	/// <summary>
	/// Outcome of one pass over a gateway's requests: done, still waiting for an answer, failed
	/// (back off), or nothing to send.
	/// </summary>
	public enum ProcessResult
	{
		Success,
		Continue,
		Failed,
		Aborted
	}
}
