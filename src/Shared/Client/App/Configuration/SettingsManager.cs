using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Debug;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// The settings kept in settings.json in the data folder; a missing file gives the defaults.
    /// Every change is written back at once, keeping the file's other keys (the profiles).
    /// </summary>
    public class SettingsManager : ISettingsManager
    {
        private readonly string _path;
        [JsonProperty("AutoStart")] private bool _autoStart;
        [JsonProperty("AutoSaml")] private bool _autoSaml;

        public SettingsManager(string dataFolder)
        {
            _path = SettingsFile.PathIn(dataFolder);
            if (File.Exists(_path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(_path), this);
            }
            Log.Level = LogLevel;
            if (DeviceId == null)
            {
                DeviceId = Guid.NewGuid().ToString();
                Save();
            }
        }

        /// <summary>
        /// This device's identity towards the controller, made at the first start.
        /// </summary>
        [JsonProperty]
        public string DeviceId { get; private set; }

        [JsonProperty]
        public TimeoutSettings TimeoutSettings { get; private set; } = new TimeoutSettings();

        [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
        public LogLevel LogLevel { get; private set; } = LogLevel.Info;

        /// <summary>
        /// The loopback TCP port the user interface connects to.
        /// </summary>
        [JsonProperty]
        public int UiPort { get; private set; } = 8337;

        [JsonIgnore]
        public bool AutoStart
        {
            get => _autoStart;
            set
            {
                _autoStart = value;
                Save();
            }
        }

        [JsonIgnore]
        public bool AutoSaml
        {
            get => _autoSaml;
            set
            {
                _autoSaml = value;
                Save();
            }
        }

        public void Wipe()
        {
            File.Delete(_path);
            TimeoutSettings = new TimeoutSettings();
            _autoStart = false;
            _autoSaml = false;
        }

        private void Save()
        {
            SettingsFile.Update(_path, settings => settings.Merge(JObject.FromObject(this)));
        }
    }
}
