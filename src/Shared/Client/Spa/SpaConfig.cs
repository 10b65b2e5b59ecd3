namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet authorization settings of a controller or site.
    /// </summary>
    public class SpaConfig
    {
    }
}
