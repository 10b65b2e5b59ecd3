namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization settings of a controller or site; null where none is used.
    /// </summary>
    public class SpaConfig
    {
    }
}
