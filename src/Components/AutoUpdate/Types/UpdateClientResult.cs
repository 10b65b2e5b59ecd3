namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    /// <summary>
    /// What the client-update prompt shows.
    /// </summary>
    public class UpdateClientResult
    {
        public string UpdateLink { get; set; }
        public bool RedHatSeven { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsInformed { get; set; }
    }
}
