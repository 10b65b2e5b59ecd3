using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Profile
{
    /// <summary>
    /// The profiles, the selected one and the display name. Every change goes through the
    /// SetupLogic that owns it, which stores it and tells its listeners.
    /// </summary>
    public class Setup
    {
        public List<SetupProfile> Profiles { get; set; } = new List<SetupProfile>();
        public string SelectedProfileName { get; set; }
        public string DisplayName { get; set; }

        [JsonIgnore]
        internal SetupLogic Owner { get; set; }

        /// <summary>
        /// True once a profile exists.
        /// </summary>
        [JsonIgnore]
        public bool Created => Profiles.Count > 0;

        [JsonIgnore]
        public SetupProfile SelectedProfile => Profiles.Find(profile => profile.Name == SelectedProfileName);

        public void ClearRememberMe()
        {
            Owner.Update(() => Profiles.ForEach(profile => profile.RememberMe = false));
        }

        public void SetRememberMe(bool rememberMe)
        {
            Owner.Update(() =>
            {
                if (SelectedProfile != null)
                {
                    SelectedProfile.RememberMe = rememberMe;
                }
            });
        }

        /// <summary>
        /// Removes the selected profile.
        /// </summary>
        public void ClearProfile()
        {
            Owner.RemoveProfile(SelectedProfileName);
        }

        public void UpdateDisplayName(string displayName)
        {
            Owner.Update(() => DisplayName = displayName);
        }
    }
}
