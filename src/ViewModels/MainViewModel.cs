using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RsaKeyGenerationStudio.Services;

namespace RsaKeyGenerationStudio.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IAppPreferencesService _preferencesService;
    private readonly IClipboardService _clipboardService;
    private readonly RsaKeyGenerationService _rsaKeyGenerationService;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private string _outputDirectory;

    [ObservableProperty]
    private string _keySecret = string.Empty;

    [ObservableProperty]
    private int _keySize = 2048;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopySelectedFileContentCommand))]
    private string? _selectedGeneratedFile;

    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private bool _isToastVisible;

    [ObservableProperty]
    private bool _isToastSuccess;

    public MainViewModel(
        IAppPreferencesService preferencesService,
        IClipboardService clipboardService,
        RsaKeyGenerationService rsaKeyGenerationService)
    {
        _preferencesService = preferencesService;
        _clipboardService = clipboardService;
        _rsaKeyGenerationService = rsaKeyGenerationService;

        var preferences = preferencesService.Load();
        _isDarkTheme = preferences.IsDarkTheme;
        _outputDirectory = string.IsNullOrWhiteSpace(preferences.OutputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : preferences.OutputDirectory;
    }

    public IReadOnlyList<int> KeySizes { get; } = [2048, 3072, 4096];

    public ObservableCollection<string> GeneratedFiles { get; } = [];

    public async Task ShowTransientToastAsync(string message, bool isSuccess)
    {
        ToastMessage = message;
        IsToastSuccess = isSuccess;
        IsToastVisible = true;
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        IsToastVisible = false;
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        SavePreferences();
    }

    partial void OnOutputDirectoryChanged(string value)
    {
        SavePreferences();
    }

    private void SavePreferences()
    {
        _preferencesService.Save(new AppPreferences { IsDarkTheme = IsDarkTheme, OutputDirectory = OutputDirectory });
    }

    [RelayCommand]
    private async Task GenerateKeysAsync()
    {
        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            StatusMessage = "Please choose an output directory.";
            await ShowTransientToastAsync("Key generation failed.", false);
            return;
        }

        var keySize = KeySize;
        var outputDirectory = OutputDirectory;
        var keySecret = KeySecret;

        try
        {
            var files = await Task.Run(() => _rsaKeyGenerationService.GenerateKeyFiles(keySize, outputDirectory, keySecret));
            foreach (var file in files)
            {
                GeneratedFiles.Add(file);
            }

            SelectedGeneratedFile = files[0];
            StatusMessage = $"Generated a {keySize}-bit RSA key pair in {outputDirectory}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Key generation failed: {ex.Message}";
            await ShowTransientToastAsync("Key generation failed.", false);
            return;
        }

        await ShowTransientToastAsync("Keys generated.", true);
    }

    private bool CanCopySelectedFileContent()
    {
        return !string.IsNullOrWhiteSpace(SelectedGeneratedFile);
    }

    [RelayCommand(CanExecute = nameof(CanCopySelectedFileContent))]
    private async Task CopySelectedFileContentAsync()
    {
        if (!File.Exists(SelectedGeneratedFile))
        {
            StatusMessage = "The selected file could not be found.";
            return;
        }

        try
        {
            _clipboardService.SetText(File.ReadAllText(SelectedGeneratedFile));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Copy failed: {ex.Message}";
            await ShowTransientToastAsync("Copy failed.", false);
            return;
        }

        StatusMessage = $"Copied {Path.GetFileName(SelectedGeneratedFile)} to the clipboard.";
        await ShowTransientToastAsync("Key copied.", true);
    }
}
