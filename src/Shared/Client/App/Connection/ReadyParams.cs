namespace Shared.Client.App.Connection
{
    /// <summary>
    /// What the UI says when it is ready: whether the service may sign in on its own.
    /// </summary>
    public class ReadyParams
    {
        public bool AutoLogin { get; set; }
    }
}
