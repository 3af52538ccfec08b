/*
 * Keeps the app's settings as JSON in the user's application-data folder, under
 * AquariumAssistant/settings.json. Load returns the stored settings, or a default instance if the
 * file is missing, unreadable, malformed or deserializes to null. Save creates the folder when
 * needed and overwrites the file with this instance, ignoring any failure.
 */
using System.Text.Json;

namespace AquariumAssistant.Domain.Entities;

public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AquariumAssistant", "settings.json");

    /// <summary>
    /// Empty by default, so a first run or a failed load yields an empty path.
    /// </summary>
    public string LastDatabasePath { get; set; } = string.Empty;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            // Return default settings if file can't be read
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath);
            // The empty check keeps CreateDirectory from being called when no directory name could
            // be taken from the path.
            if (!Directory.Exists(directory) && !string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Ignore errors during save
        }
    }
}
