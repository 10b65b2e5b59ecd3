/*
 * Carries out every controller call as one synchronous HTTPS request through Send. Send adds the
 * versioned Accept header, an optional Bearer token and a JSON body, and enforces a deadline per
 * request. It turns transport failures into IOException or CertificateInvalidException, and
 * non-2xx statuses into typed HttpException subclasses. Public methods build JObject bodies, and
 * Post parses each answer as a JSON object, which small readers map into claims tokens, identity
 * providers, OTP seeds or authorization data by a "type" field or fixed keys. When a CA
 * certificate is given, ValidateServerCertificate checks the server's chain against it alone, and
 * Dispose releases the client and that certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// IControllerFetcher over HTTPS: JSON under /api, the API version in the Accept header
    /// (application/vnd.sdp.v&lt;N&gt;+json), the claims token as a Bearer Authorization header.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// One client serves the fetcher's whole lifetime and carries the certificate callback set
        /// up in the constructor.
        /// </summary>
        private readonly HttpClient _client;
        private readonly string _baseUrl;
        /// <summary>
        /// Null when no CA PEM was given.
        /// </summary>
        private readonly X509Certificate2 _caCertificate;
        private readonly int _apiVersion;
        /// <summary>
        /// The base deadline of each request; Send adds the extra seconds of a call to it.
        /// </summary>
        private readonly TimeSpan _timeout;

        public ControllerFetcher(int apiVersion, Uri controllerUrl, string caCertificate, int connectionTimeout)
        {
            _apiVersion = apiVersion;
            // The query and fragment are dropped and trailing slashes trimmed, so a path of "/"
            // becomes "" and "/sdp/" becomes "/sdp". Appending "/api/ca" then yields exactly one
            // slash.
            _baseUrl = controllerUrl.GetLeftPart(UriPartial.Authority) + controllerUrl.AbsolutePath.TrimEnd('/');
            // A timeout of zero or below falls back to 30 seconds.
            _timeout = TimeSpan.FromSeconds(connectionTimeout > 0 ? connectionTimeout : 30);
            try
            {
                // A PEM that cannot be read surfaces as CertificateInvalidException rather than
                // CryptographicException.
                _caCertificate = caCertificate == null ? null : X509Certificate2.CreateFromPem(caCertificate);
            }
            catch (CryptographicException e)
            {
                throw new CertificateInvalidException("The controller's CA certificate cannot be read: " + e.Message);
            }
            // Redirects are not followed, so a 303 reaches CreateHttpException and its Location
            // travels in HttpSeeOtherException.
            var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
            handler.SslOptions.RemoteCertificateValidationCallback = ValidateServerCertificate;
            // Without this, HttpClient's default 100-second timeout would also apply. Setting it
            // to infinite leaves the CancellationTokenSource in Send as the only limit, so longer
            // push approvals are not cut off.
            _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public void Dispose()
        {
            _client.Dispose();
            _caCertificate?.Dispose();
        }

        public string GetCaCertificate()
        {
            try
            {
                return Send(HttpMethod.Get, "/api/ca");
            }
            catch (HttpNotAcceptableException e)
            {
                // A 406 here means the controller does not serve the requested API version. Its
                // body's maxVersion is passed on, or 0 when that key is missing.
                var maxVersion = (int?) Serializer.ToObject<JObject>(e.Body)?["maxVersion"] ?? 0;
                throw new ControllerApiVersionIncompatibleException(e.Message, maxVersion);
            }
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return Send(HttpMethod.Get, "/api/next-ca", claimsToken);
        }

        public List<IdentityProvider> GetProviderNames()
        {
            // Each list entry becomes a provider subclass chosen by its "type" field.
            return Serializer.ToObject<List<JObject>>(Send(HttpMethod.Get, "/api/identity-providers")).Select(CreateProvider).ToList();
        }

        public IdentityProvider GetProviderByName(string name)
        {
            return GetProvider(name);
        }

        public IdentityProvider GetProviderById(Guid id)
        {
            // The Guid is sent as text in the path, through the same lookup that names use.
            return GetProvider(id.ToString());
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey)
        {
            // The signed certificate is the "certificate" field of the answer, and null when that
            // key is absent.
            return (string) Post("/api/certificate", claimsToken, new JObject { ["publicKey"] = rsaPublicKey })["certificate"];
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            // The requested names go out as a JSON array under "names"; the answer is a list of
            // name and content pairs.
            var body = new JObject { ["names"] = new JArray(scriptsToDownload) };
            return Serializer.ToObject<List<DeviceScriptFileContract>>(Send(HttpMethod.Post, "/api/device-scripts", claimsToken, body));
        }

        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken,
            string onBoardingCookie)
        {
            var body = SignInRequest(provider, deviceInfo);
            body["onBoardingCookie"] = onBoardingCookie;
            // This calls Send rather than Post because ReadAuthenticationResponse needs the raw
            // text to parse it twice.
            return ReadAuthenticationResponse(Send(HttpMethod.Post, "/api/authentication", claimsToken, body));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            // The refresh needs no fields, so an empty object is posted with the current token.
            return ReadClaimsToken(Post("/api/authentication/refresh", claimsToken, new JObject()));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            // A null RemedyProperties or SignedData sends the matching field as null rather than
            // failing.
            var body = new JObject
            {
                ["claimSuffix"] = info.RemedyProperties?.ClaimSuffix,
                ["password"] = info.Password,
                ["reason"] = info.Reason,
                ["samlToken"] = info.SamlToken,
                ["signedData"] = info.SignedData?.ToJson()
            };
            return ReadClaimsToken(Post("/api/authentication/password", claimsToken, body));
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            // For "otp", FIDO2 with the pin "1234" sends "1234", FIDO2 with no pin falls back to
            // Otp, and without FIDO2 Otp is always sent.
            var body = new JObject
            {
                ["claimSuffix"] = info.RemedyProperties?.ClaimSuffix,
                ["otp"] = info.FIDO2 ? info.Fido2Pin ?? info.Otp : info.Otp,
                ["state"] = info.State,
                ["push"] = info.Push,
                ["fido2"] = info.FIDO2
            };
            return ReadClaimsToken(Post("/api/authentication/otp", claimsToken, body));
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp,
            string radiusState, int timeout)
        {
            var body = SignInRequest(provider, deviceInfo);
            body["otp"] = otp;
            body["state"] = radiusState;
            // Sent without a claims token. The timeout extends the deadline, so a base of 30 s and
            // a timeout of 60 allow 90 s for the approval.
            return ReadAuthenticationResponse(Send(HttpMethod.Post, "/api/on-boarding", null, body, timeout));
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            return ReadSeed(Post("/api/otp/seed", claimsToken, new JObject { ["providerId"] = providerId.ToString(), ["password"] = password }));
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // Sent without a claims token, with the same body as a sign-in.
            return ReadSeed(Post("/api/on-boarding/seed", null, SignInRequest(provider, deviceInfo)));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            // TokenParser serializes the untrusted claims token before it is put in the body.
            var body = new JObject { ["untrustedClaimsToken"] = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken) };
            var result = Post("/api/authorization", claimsToken, body);
            // Each string under "tokens" is parsed into an EntitlementToken; a missing key gives
            // an empty list.
            var tokens = result["tokens"]?.ToObject<List<string>>().Select(TokenParser.ParseEntitlementToken).ToList() ??
                         new List<EntitlementToken>();
            // SiteEntitlements follows the order of Tokens, with one entry per token.
            return new AuthorizationData
            {
                Tokens = tokens,
                SiteEntitlements = tokens.Select(t => t.SiteEntitlements).ToList(),
                MessageOfTheDay = (string) result["messageOfTheDay"],
                ClientUpdateUrl = (string) result["clientUpdateUrl"],
                RingfenceRules = result["ringfenceRules"]?.ToObject<List<RingfenceRuleContract>>() ?? new List<RingfenceRuleContract>()
            };
        }

        private IdentityProvider GetProvider(string key)
        {
            try
            {
                // The key is escaped so that a name with spaces or slashes stays one path segment,
                // and a 404 gives null instead of an exception.
                return CreateProvider(Serializer.ToObject<JObject>(Send(HttpMethod.Get, "/api/identity-providers/" + Uri.EscapeDataString(key))));
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        private static IdentityProvider CreateProvider(JObject model)
        {
            // Only the exact strings "Saml" and "Certificate" select those types; any other value,
            // or a missing type, gives a CredentialProvider.
            switch ((string) model["type"])
            {
                case "Saml":
                    return model.ToObject<SamlProvider>();
                case "Certificate":
                    return model.ToObject<ClientCertificateProvider>();
                default:
                    return model.ToObject<CredentialProvider>();
            }
        }

        private static JObject SignInRequest(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var body = new JObject();
            // The provider writes its own credential fields, and deviceId is then added to the
            // same body.
            provider.AddCredentials(body);
            body["deviceId"] = deviceInfo.DeviceId;
            return body;
        }

        private static AuthenticationResponse ReadAuthenticationResponse(string json)
        {
            var response = Serializer.ToObject<AuthenticationResponse>(json);
            // The claims token is read from the raw "claimsToken" string through TokenParser, not
            // by plain deserialization, and overwrites that property.
            response.ClaimsToken = ReadClaimsToken(Serializer.ToObject<JObject>(json));
            return response;
        }

        private static ClaimsToken ReadClaimsToken(JObject result)
        {
            return TokenParser.ParseClaimsToken((string) result["claimsToken"]);
        }

        private static IOtpSeed ReadSeed(JObject seed)
        {
            // Only "push", "fido2" and "radius" select special seed types; anything else,
            // including a missing type, gives OtpSeedWithTimeout.
            switch ((string) seed["type"])
            {
                case "push":
                    return seed.ToObject<PushOtp>();
                case "fido2":
                    return seed.ToObject<FIDO2Otp>();
                case "radius":
                    return seed.ToObject<RadiusChallenge>();
                default:
                    return seed.ToObject<OtpSeedWithTimeout>();
            }
        }

        private JObject Post(string path, ClaimsToken claimsToken, JObject body)
        {
            // When the answer parses to no object, such as after a 204, a FormatException naming
            // the path is thrown.
            return Serializer.ToObject<JObject>(Send(HttpMethod.Post, path, claimsToken, body)) ??
                   throw new FormatException($"Empty answer from the controller to {path}");
        }

        /// <summary>
        /// One request; the body of a 2xx answer (null for 204), else the exception for its status.
        /// </summary>
        /// <param name="timeout">Seconds the controller may take on top of the connection timeout (a push approval).</param>
        private string Send(HttpMethod method, string path, ClaimsToken claimsToken = null, JObject body = null, int timeout = 0)
        {
            // The deadline is _timeout plus the extra seconds, with negative extras counted as 0:
            // a 30-second base and an extra of 60 give 90 seconds.
            using (var request = new HttpRequestMessage(method, _baseUrl + path))
            using (var cancel = new CancellationTokenSource(_timeout + TimeSpan.FromSeconds(Math.Max(timeout, 0))))
            {
                // The API version is part of the media type, so version 4 asks for
                // application/vnd.sdp.v4+json.
                request.Headers.Accept.ParseAdd($"application/vnd.sdp.v{_apiVersion}+json");
                if (claimsToken != null)
                {
                    var header = new AuthorizationHeader { Authorization = "Bearer " + claimsToken.Token };
                    // The header is added without validation, so the token text is passed on
                    // exactly as it is.
                    request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
                }
                if (body != null)
                {
                    // The body is sent as compact JSON in UTF-8.
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }

                HttpResponseMessage response;
                try
                {
                    // A synchronous send, so the caller blocks until an answer arrives or the
                    // deadline passes.
                    response = _client.Send(request, cancel.Token);
                }
                catch (HttpRequestException e) when (IsCertificateRejected(e))
                {
                    // Only failures with an AuthenticationException in their chain count as
                    // certificate rejections; every other request failure becomes IOException
                    // below.
                    throw new CertificateInvalidException($"The controller's certificate is not trusted: {e.Message}");
                }
                catch (HttpRequestException e)
                {
                    throw new IOException(e.Message, e);
                }
                catch (OperationCanceledException e)
                {
                    // Reaching the deadline cancels the request, and the resulting IOException
                    // reports the seconds that were allowed.
                    throw new IOException($"The controller did not answer within {_timeout.TotalSeconds + Math.Max(timeout, 0)} s", e);
                }

                using (response)
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    // The body is read in full before the status is checked, so error bodies are
                    // available to CreateHttpException.
                    var text = reader.ReadToEnd();
                    var status = (int) response.StatusCode;
                    if (status >= 200 && status < 300)
                    {
                        // A 204 gives null; any other 2xx gives the text, which may be empty.
                        return status == 204 ? null : text;
                    }
                    throw CreateHttpException(status, text, response.Headers.Location?.ToString());
                }
            }
        }

        private static HttpException CreateHttpException(int status, string body, string location)
        {
            // The text of an error body's Message is added to the message when the body parses. A
            // body that is not JSON throws FormatException, which is ignored, so the message
            // becomes plain "HTTP 500".
            string message = null;
            try
            {
                message = Serializer.ToObject<ControllerErrorContract>(body)?.Message;
            }
            catch (FormatException)
            {
            }
            message = $"HTTP {status}" + (string.IsNullOrEmpty(message) ? "" : $": {message}");
            switch (status)
            {
                // Only the 303 uses the Location header; statuses without a case here give a plain
                // HttpException holding their code.
                case 303: return new HttpSeeOtherException(location, body, message);
                case 401: return new HttpUnauthorizedException(body, message);
                case 402: return new HttpLicenseException(body, message);
                case 404: return new HttpNotFoundException(body, message);
                case 406: return new HttpNotAcceptableException(body, message);
                case 412: return new HttpPreconditionFailedException(body, message);
                case 500: return new HttpInternalServerError(body, message);
                default: return new HttpException(status, body, message);
            }
        }

        private static bool IsCertificateRejected(Exception e)
        {
            // The whole chain of inner exceptions is walked, because the handshake's
            // AuthenticationException arrives wrapped inside the HttpRequestException.
            for (; e != null; e = e.InnerException)
            {
                if (e is AuthenticationException) return true;
            }
            return false;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (_caCertificate == null) return true;
            // A host-name mismatch is rejected even when a CA is pinned. Other policy errors are
            // not consulted, and the chain built against the pinned CA decides instead.
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
            // The raw certificate is reloaded as an X509Certificate2 for the chain build and
            // disposed afterwards.
            using (var pinned = new X509Chain())
            using (var server = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()))
            {
                // With custom root trust only the pinned CA counts as a root, and the system's
                // root store is ignored.
                pinned.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                pinned.ChainPolicy.CustomTrustStore.Add(_caCertificate);
                pinned.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Build returns true only when the server's certificate chains up to the pinned
                // CA.
                return pinned.Build(server);
            }
        }
    }
}
