namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Certificate work forced on the next controller pass.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        VpnCert,
        NextCaCert
    }
}
