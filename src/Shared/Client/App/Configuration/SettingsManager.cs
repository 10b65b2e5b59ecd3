using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Debug;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// The settings kept in settings.json in the data folder; a missing file gives the defaults.
    /// Every change is written back at once.
    /// </summary>
    public class SettingsManager : ISettingsManager
    {
        private readonly string _path;
        [JsonProperty("AutoStart")] private bool _autoStart;
        [JsonProperty("AutoSaml")] private bool _autoSaml;

        public SettingsManager(string dataFolder)
        {
            _path = Path.Combine(dataFolder, "settings.json");
            if (File.Exists(_path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(_path), this);
            }
            Log.Level = LogLevel;
        }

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
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
