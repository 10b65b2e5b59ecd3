using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// settings.json in the data folder, which the settings and the setup share: each change rewrites the
    /// file with the other's keys kept, one change at a time.
    /// </summary>
    public static class SettingsFile
    {
        private static readonly object Lock = new object();

        public static string PathIn(string dataFolder)
        {
            return Path.Combine(dataFolder, "settings.json");
        }

        /// <summary>
        /// The file's keys; none when there is no file yet.
        /// </summary>
        public static JObject Read(string path)
        {
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public static void Update(string path, Action<JObject> change)
        {
            lock (Lock)
            {
                var settings = Read(path);
                change(settings);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, settings.ToString());
            }
        }
    }
}
