/*
 * Exercises SetupLogic together with ActionCenter against a per-test temporary folder holding
 * settings.json. A profile URL is parsed into a controller URL, CA fingerprint and identity
 * provider. Process reports whether a pending change was applied, raising the update events once.
 * Fresh SetupLogic instances read the file back, which is how the tests show that selection,
 * remember-me, display name and profile removal were stored, and that unrelated settings survive.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Profile;
using Shared.Client.Types;
using Xunit;

namespace Shared.Client.Tests.Ui
{
    public class SetupLogicTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, deleted recursively in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid());
        private string SettingsPath => Path.Combine(_dir, "settings.json");

        public void Dispose()
        {
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void ProfileUrlAddsSelectsAndStoresProfileBesideOtherSettings()
        {
            Directory.CreateDirectory(_dir);
            // A setting unrelated to profiles; the last assertion checks that it survives the
            // profile write.
            File.WriteAllText(SettingsPath, "{\"AutoStart\": true}");
            var logic = new SetupLogic(_dir);
            var center = new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop) { SetupLogic = logic };
            center.AppSettings = new AppSettings(logic.RetrieveSetup(null));
            int willBeUpdated = 0, sentState = 0;
            logic.OnSetupWillBeUpdated += () => willBeUpdated++;
            center.OnSendCurrentState += () => sentState++;
            // Nothing is pending yet, so Process returns false and no setup has been created.
            Assert.False(logic.Process(default));
            Assert.False(center.AppSettings.Setup.Created);

            // The sdp scheme becomes an https controller URL, the encoded fingerprint becomes
            // AB:CD, and the name parameter names the profile.
            logic.AddProfile("sdp://127.0.0.1:8443/?fingerprint=AB%3ACD&provider=local&name=Lab");

            // Process now applies the added profile, raising OnSetupWillBeUpdated and
            // OnSendCurrentState once each.
            Assert.True(logic.Process(default));
            var profile = center.AppSettings.Setup.SelectedProfile;
            Assert.Equal(new Uri("https://127.0.0.1:8443/"), profile.ControllerUrl.Url);
            Assert.Equal("AB:CD", profile.CaFingerprint);
            Assert.Equal("local", profile.IdentityProvider.Name);
            Assert.Equal((1, 1), (willBeUpdated, sentState));

            // A fresh instance reading the folder shows the profile was written to disk.
            var reloaded = new SetupLogic(_dir).RetrieveSetup(null);
            Assert.Equal("Lab", reloaded.SelectedProfile.Name);
            Assert.True(JObject.Parse(File.ReadAllText(SettingsPath))["AutoStart"].Value<bool>());
        }

        [Fact]
        public void BadProfileUrlsAreRefusedAndProfileChangesAreStored()
        {
            var logic = new SetupLogic(_dir);
            var center = new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop) { SetupLogic = logic };
            center.AppSettings = new AppSettings(logic.RetrieveSetup(null));
            AppSettings updated = null;
            center.OnSettingsUpdated += settings => updated = settings;

            // Refused inputs are a non-sdp scheme, an sdp URL without a provider, and text that is
            // not a URL; none of them creates the settings file.
            Assert.Throws<ErrorMessageException>(() => logic.AddProfile("https://127.0.0.1/?provider=local&fingerprint=AB"));
            Assert.Throws<ErrorMessageException>(() => logic.AddProfile("sdp://127.0.0.1/?fingerprint=AB"));
            Assert.Throws<ErrorMessageException>(() => logic.ParseProfileUrl("not a url"));
            Assert.False(File.Exists(SettingsPath));

            logic.AddProfile("sdp://a.test/?provider=local&fingerprint=AA");
            logic.AddProfile("sdp://b.test/?provider=local&fingerprint=BB");
            // Without a name parameter a profile is named after its host, and SelectProfile looks
            // it up by that name; an unknown name returns false.
            Assert.False(logic.SelectProfile("c.test"));
            Assert.True(logic.SelectProfile("a.test"));
            // These changes are written through at once, as the fresh instances below show.
            // SetDisplayName also raises OnSettingsUpdated with the same AppSettings object.
            center.AppSettings.Setup.SetRememberMe(true);
            center.SetDisplayName("Desk 7");
            Assert.Same(center.AppSettings, updated);

            Assert.True(new SetupLogic(_dir).RetrieveSetup(null).SelectedProfile.RememberMe);
            center.AppSettings.Setup.ClearRememberMe();
            Assert.False(new SetupLogic(_dir).RetrieveSetup(null).SelectedProfile.RememberMe);
            // ClearProfile removes only the selected profile, leaving the other one unselected and
            // the display name unchanged.
            center.ClearProfile();

            var setup = new SetupLogic(_dir).RetrieveSetup(null);
            Assert.Null(setup.SelectedProfile);
            Assert.Equal("b.test", Assert.Single(setup.Profiles).Name);
            Assert.Equal("Desk 7", setup.DisplayName);
            // No change is pending after these direct writes, so Process returns false.
            Assert.False(logic.Process(default));
        }
    }
}
