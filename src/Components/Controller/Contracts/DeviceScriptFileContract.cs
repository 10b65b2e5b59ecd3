namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script downloaded from the controller.
    /// </summary>
    public class DeviceScriptFileContract
    {
        public string Name { get; set; }

        public string Content { get; set; }
    }
}
