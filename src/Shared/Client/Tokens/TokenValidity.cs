namespace Shared.Client.Tokens
{
    /// <summary>
    /// State of a token: usable, to be refreshed soon, or to be replaced by a new one.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        NeedsRefresh,
        Expired
    }
}
