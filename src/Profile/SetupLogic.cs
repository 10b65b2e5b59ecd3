using System;
using System.Web;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Profile
{
    public delegate void SetupUpdatedDelegate();

    public delegate void SetupWillBeUpdatedDelegate();

    public delegate void SamlTokenReceivedDelegate(string samlToken);

    /// <summary>
    /// Owns the setup: the profiles, kept under the "Setup" key of settings.json in the data folder
    /// (the other keys of that file are left as they are). Each change raises OnSetupWillBeUpdated,
    /// is stored, then raises OnSetupUpdated.
    /// </summary>
    public class SetupLogic
    {
        private const string SetupKey = "Setup";

        public event SetupUpdatedDelegate OnSetupUpdated;
        public event SetupWillBeUpdatedDelegate OnSetupWillBeUpdated;

        /// <summary>
        /// The identity provider's page handed back a SAML token (sdp://saml?token=TOKEN).
        /// </summary>
        public event SamlTokenReceivedDelegate OnSamlTokenReceived;

        private readonly string _settingsPath;
        private readonly Setup _setup;
        private readonly object _lock = new object();

        public SetupLogic(string dataFolder)
        {
            _settingsPath = SettingsFile.PathIn(dataFolder);
            _setup = SettingsFile.Read(_settingsPath)[SetupKey]?.ToObject<Setup>() ?? new Setup();
            _setup.Owner = this;
        }

        /// <summary>
        /// This store has no older format, so there is never a migration pending.
        /// </summary>
        public bool WillMigrate => false;

        /// <summary>
        /// Returns the live setup; a profile URL handed in at start (null: none) is added first.
        /// </summary>
        public Setup RetrieveSetup(string profileUrl)
        {
            if (profileUrl != null)
            {
                AddProfile(profileUrl);
            }
            return _setup;
        }

        /// <summary>
        /// True when a profile is selected, so the sign-in can start.
        /// </summary>
        public bool Process(Time currentTime)
        {
            return _setup.SelectedProfile != null;
        }

        /// <summary>
        /// Reads a profile URL: sdp://HOST:PORT/?fingerprint=FP&amp;provider=NAME[&amp;name=PROFILE]. The controller is
        /// at https://HOST:PORT/; the profile name defaults to the host.
        /// </summary>
        public SetupProfile ParseProfileUrl(string profileUrl)
        {
            if (!Uri.TryCreate(profileUrl, UriKind.Absolute, out var uri) || uri.Scheme != "sdp")
            {
                throw new ErrorMessageException(DisplayMessages.InvalidProfileUrl);
            }

            var query = HttpUtility.ParseQueryString(uri.Query);
            var profile = new SetupProfile
            {
                Name = query["name"] ?? uri.Host,
                Url = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Query = "" }.Uri.ToString(),
                CaFingerprint = query["fingerprint"],
                IdentityProviderName = query["provider"]
            };
            if (string.IsNullOrEmpty(profile.CaFingerprint) || string.IsNullOrEmpty(profile.IdentityProviderName))
            {
                throw new ErrorMessageException(DisplayMessages.InvalidProfileUrl);
            }
            return profile;
        }

        /// <summary>
        /// Adds (or replaces, by name) the profile of the URL and selects it. A SAML token URL is handed
        /// to the sign-in instead.
        /// </summary>
        public SetupProfile AddProfile(string profileUrl)
        {
            if (Uri.TryCreate(profileUrl, UriKind.Absolute, out var uri) && uri.Scheme == "sdp" && uri.Host == "saml")
            {
                OnSamlTokenReceived?.Invoke(HttpUtility.ParseQueryString(uri.Query)["token"]);
                return null;
            }

            var profile = ParseProfileUrl(profileUrl);
            Log.Info($"Adding profile '{profile.Name}' for '{profile.Url}'");
            Update(() =>
            {
                _setup.Profiles.RemoveAll(p => p.Name == profile.Name);
                _setup.Profiles.Add(profile);
                _setup.SelectedProfileName = profile.Name;
            });
            return profile;
        }

        /// <summary>
        /// Selects a stored profile; false when there is none of that name.
        /// </summary>
        public bool SelectProfile(string name)
        {
            if (_setup.Profiles.Find(p => p.Name == name) == null)
            {
                return false;
            }
            Update(() => _setup.SelectedProfileName = name);
            return true;
        }

        /// <summary>
        /// Removes a profile; removing the selected one leaves none selected.
        /// </summary>
        public void RemoveProfile(string name)
        {
            Update(() =>
            {
                _setup.Profiles.RemoveAll(p => p.Name == name);
                if (_setup.SelectedProfileName == name)
                {
                    _setup.SelectedProfileName = null;
                }
            });
        }

        internal void Update(System.Action change)
        {
            OnSetupWillBeUpdated?.Invoke();
            lock (_lock)
            {
                change();
                SettingsFile.Update(_settingsPath, settings => settings[SetupKey] = JObject.FromObject(_setup));
            }
            OnSetupUpdated?.Invoke();
        }
    }
}
