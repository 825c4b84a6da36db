/*
 * Persists AppSettings as indented JSON in a BroadcastPlayout folder under the user's application
 * data folder. Load and Save share one lock, so within the process a read never overlaps a write.
 * Load falls back to default settings, while Save lets its errors reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BroadcastPlayout
{
    public static class SettingsStore
    {
        private static readonly object _lock = new();

        private static string SettingsFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BroadcastPlayout");

        private static string SettingsPath =>
            Path.Combine(SettingsFolder, "settings.json");

        public static AppSettings Load()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(SettingsPath))
                        return new AppSettings();

                    var json = File.ReadAllText(SettingsPath);
                    // A file holding the JSON literal null deserializes to null, which is also
                    // replaced by defaults.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
                catch
                {
                    // Any read or parse failure, such as malformed JSON or a locked file, returns
                    // defaults instead of throwing.
                    return new AppSettings();
                }
            }
        }

        public static void Save(AppSettings settings)
        {
            lock (_lock)
            {
                // Does nothing if the folder already exists; before the first save it may be
                // absent.
                Directory.CreateDirectory(SettingsFolder);

                var json = JsonSerializer.Serialize(
                    settings,
                    new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(SettingsPath, json);
            }
        }
    }
}
