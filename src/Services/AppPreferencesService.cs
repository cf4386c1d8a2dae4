using System;
using System.IO;
using System.Text.Json;

namespace RsaKeyGenerationStudio.Services;

public class AppPreferencesService : IAppPreferencesService
{
    private static readonly string PreferencesFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RsaKeyGenerationStudio",
        "preferences.json");

    public AppPreferences Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(PreferencesFilePath)) ?? new AppPreferences();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppPreferences();
        }
    }

    public void Save(AppPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFilePath)!);
        File.WriteAllText(PreferencesFilePath, JsonSerializer.Serialize(preferences));
    }
}
