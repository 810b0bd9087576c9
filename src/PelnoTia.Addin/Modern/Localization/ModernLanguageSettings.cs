using System.IO;
using System.Text.Json;

namespace PelnoTia.Addin.Modern.Localization;

/// <summary>
/// Keeps the interface language chosen in the hub (pt-BR or en-US) in
/// %LOCALAPPDATA%\RevitBlocksPro\ModernTemp\language.json; it takes effect at the next start.
/// </summary>
public static class ModernLanguageSettings
{
    /// <summary>
    /// The folder sits under the user's local application data, so each Windows user keeps their
    /// own choice.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RevitBlocksPro",
        "ModernTemp",
        "language.json");

    /// <summary>The saved language code, or null when none was saved. A file that can't be read throws.</summary>
    public static string LoadLanguage()
    {
        if (!File.Exists(SettingsPath))
        {
            return null;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
        // GetProperty throws KeyNotFoundException when the file has no "language" property, and
        // invalid JSON throws on Parse.
        return document.RootElement.GetProperty("language").GetString();
    }

    /// <summary>
    /// Returns false instead of throwing when the folder or file can't be written, so the caller
    /// chooses how to report it.
    /// </summary>
    public static bool SaveLanguage(string languageCode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { language = languageCode }));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
