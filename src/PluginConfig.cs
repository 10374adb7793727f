using System;
using System.IO;
using System.Text.Json;

namespace Lintel.Plugin
{
    public class PluginConfig
    {
        // Defaults, used when config.json is missing or can't be read.
        public string WebBaseUrl { get; set; } = "https://app.calrerix.example";
        public string ApiBaseUrl { get; set; } = "https://app.calrerix.example";

        // Set by Load when config.json existed but could not be used (malformed JSON and
        // the like): surfaced to the user on the pane title instead of silently defaulting.
        public static string LoadError { get; private set; }

        public static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lintel");

        public static PluginConfig Load()
        {
            // Registered before the JsonSerializer call below, so System.Text.Json can be found in
            // the plugin folder.
            AssemblyResolver.Ensure();
            string path = Path.Combine(ConfigDir, "config.json");
            // Cleared on every call, so a later successful load drops an earlier error.
            LoadError = null;
            try
            {
                if (File.Exists(path))
                {
                    var cfg = JsonSerializer.Deserialize<PluginConfig>(File.ReadAllText(path),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A file holding the JSON literal null deserializes to null. Properties absent
                    // from the file keep their initializer defaults.
                    if (cfg != null) return cfg;
                    LoadError = "config.json deserialized to null";
                }
            }
            catch (Exception ex)
            {
                LoadError = ex.GetType().Name + ": " + ex.Message;
                // Any failure writing the error file is swallowed, so Load still returns defaults.
                WriteLoadError(path, ex);
            }
            // A missing file reaches here with LoadError still null, which is not an error.
            return new PluginConfig();
        }

        // Leaves %APPDATA%\Lintel\config-load-error.txt behind when the config could not be loaded.
        private static void WriteLoadError(string path, Exception ex)
        {
            try
            {
                File.WriteAllText(
                    Path.Combine(ConfigDir, "config-load-error.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + path
                    + Environment.NewLine + ex);
            }
            catch (Exception) { }
        }
    }
}
