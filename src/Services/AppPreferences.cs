namespace RsaKeyGenerationStudio.Services;

public class AppPreferences
{
    public bool IsDarkTheme { get; set; }

    public string? OutputDirectory { get; set; }
}
