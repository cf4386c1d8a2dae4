namespace RsaKeyGenerationStudio.Services;

public interface IAppPreferencesService
{
    AppPreferences Load();

    void Save(AppPreferences preferences);
}
