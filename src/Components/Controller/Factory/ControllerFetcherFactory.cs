using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    public class ControllerFetcherFactory
    {
        public const int MinApiVersion = 3;
        public const int MaxApiVersion = 4;

        /// <summary>
        /// Without a CA the fetcher accepts any server certificate (only for the CA download, whose fingerprint
        /// is checked afterwards). With one, the controller is reached once here, so a server certificate that
        /// does not chain to it fails at creation (CertificateInvalidException).
        /// </summary>
        /// <param name="connectionTimeout">Request timeout in seconds (0: 30 s).</param>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate,
            int connectionTimeout)
        {
            if (apiVersion < MinApiVersion || apiVersion > MaxApiVersion)
            {
                throw new ApiVersionIncompatibleException(
                    $"Controller API version {apiVersion} is not supported (supported: {MinApiVersion}-{MaxApiVersion})");
            }
            var fetcher = new ControllerFetcher(apiVersion, controllerUrl.Url, caCertificate, connectionTimeout);
            if (caCertificate != null)
            {
                try
                {
                    fetcher.GetCaCertificate();
                }
                catch
                {
                    fetcher.Dispose();
                    throw;
                }
            }
            return fetcher;
        }
    }
}
