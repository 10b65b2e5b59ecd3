using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Stubs.Server;

namespace Shared.Client.Tests
{
    /// <summary>
    /// The stand-in controller of stubs/Server, in-process on a free port, with server.json as shipped.
    /// </summary>
    public sealed class StandInController : IDisposable
    {
        private WebApplication _app;

        public StandInController() : this(null)
        {
        }

        private StandInController(Action<ServerConfig> configure)
        {
            var config = ServerConfig.Load(Path.Combine(AppContext.BaseDirectory, "server.json"));
            config.Port = 0;
            config.CaFile = null;
            configure?.Invoke(config);
            Context = new ServerContext(config);
            _app = ControllerService.Start(Context);
        }

        /// <summary>
        /// Another stand-in, with server.json changed by configure.
        /// </summary>
        public static StandInController With(Action<ServerConfig> configure) => new StandInController(configure);

        public ServerContext Context { get; }

        public ControllerUrl Url => new ControllerUrl(new Uri(Context.ControllerUrl));

        /// <summary>
        /// Stops and listens again on the same port, so clients connect anew.
        /// </summary>
        public void Restart()
        {
            _app.StopAsync().Wait();
            Context.Config.Port = Context.ControllerPort;
            _app = ControllerService.Start(Context);
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }
    }

    /// <summary>
    /// The client's controller classes joined as the program joins them, with a fresh data folder.
    /// </summary>
    public sealed class ControllerClient
    {
        public ControllerClient(string deviceId = "device-1")
        {
            var folder = Directory.CreateTempSubdirectory("controller-tests").FullName;
            Storage = new FileSecureStorage(folder);
            Certificates = new CertificateProvider(Storage);
            Api = new ControllerApi(Storage, Certificates, Tokens, DeviceClaims, new DeviceInfo(deviceId), 0);
            LoginApi = new ControllerLoginApi(Api, Certificates, Storage, Tokens, new DeviceInfo(deviceId));
        }

        public FileSecureStorage Storage { get; }
        public CertificateProvider Certificates { get; }
        public TokenProvider Tokens { get; } = new TokenProvider();
        public UntrustedClaimsHandler DeviceClaims { get; } = new UntrustedClaimsHandler();
        public ControllerApi Api { get; }
        public ControllerLoginApi LoginApi { get; }

        /// <summary>
        /// InitializeController with the stand-in's fingerprint, then Login with the given credentials.
        /// </summary>
        public LoginData SignIn(StandInController controller, string provider, string user, string password)
        {
            LoginApi.InitializeController(controller.Url, controller.Context.CaFingerprint, provider,
                out IdentityProvider identityProvider, out _);
            ((CredentialProvider) identityProvider).Credentials = new Credentials(user, password);
            var loginData = new LoginData { ControllerUrl = controller.Url, IdentityProvider = identityProvider };
            LoginApi.Login(loginData, new AuthenticationDisplayMessages(identityProvider.AuthenticationFailureMessage));
            return loginData;
        }
    }
}
