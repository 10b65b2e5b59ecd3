namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// JSON body of a controller error response.
    /// </summary>
    public class ControllerErrorContract
    {
        public string Message { get; set; }
    }
}
