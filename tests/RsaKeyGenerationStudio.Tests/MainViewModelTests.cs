using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RsaKeyGenerationStudio.Services;
using RsaKeyGenerationStudio.ViewModels;
using Xunit;

namespace RsaKeyGenerationStudio.Tests;

// Every test here loads or saves the user's preferences file, so they run one after another in this class,
// which puts the preferences back afterwards.
public class MainViewModelTests : IDisposable
{
    private readonly AppPreferences _savedPreferences = new AppPreferencesService().Load();
    private readonly string _outputDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly RecordingClipboardService _clipboard = new();

    public void Dispose()
    {
        new AppPreferencesService().Save(_savedPreferences);
        if (Directory.Exists(_outputDirectory))
        {
            Directory.Delete(_outputDirectory, true);
        }
    }

    private MainViewModel CreateViewModel()
    {
        return new MainViewModel(new AppPreferencesService(), _clipboard, new RsaKeyGenerationService());
    }

    [Fact]
    public async Task GenerateKeys_WritesFourFilesAndProtectsThePrivatePemWithTheKeySecret()
    {
        var viewModel = CreateViewModel();
        viewModel.OutputDirectory = _outputDirectory;
        viewModel.KeySecret = "s3cret";

        await viewModel.GenerateKeysCommand.ExecuteAsync(null);

        var files = viewModel.GeneratedFiles.Order().ToList();
        Assert.Equal(files, Directory.GetFiles(_outputDirectory).Order());
        Assert.Equal(
            ["Private.pem", "Private.xml", "Public.pem", "Public.xml"],
            files.Select(file => Path.GetFileName(file).Split('.', 2)[1]));
        Assert.EndsWith(".Private.pem", viewModel.SelectedGeneratedFile);
        Assert.True(viewModel.IsToastSuccess);
        var encryptedPem = File.ReadAllText(viewModel.SelectedGeneratedFile!);
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromEncryptedPem(encryptedPem, Encoding.UTF8.GetBytes("s3cret"));
            Assert.Equal(2048, rsa.KeySize);
            Assert.ThrowsAny<CryptographicException>(() => rsa.ImportFromEncryptedPem(encryptedPem, Encoding.UTF8.GetBytes("wrong")));
        }

        viewModel.KeySecret = string.Empty;
        await viewModel.GenerateKeysCommand.ExecuteAsync(null);

        var plainPem = File.ReadAllText(viewModel.SelectedGeneratedFile!);
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----", plainPem);
        using var plainRsa = RSA.Create();
        plainRsa.ImportFromPem(plainPem);
    }

    [Fact]
    public async Task GenerateKeys_WithBlankOutputDirectory_ReportsAndWritesNothing()
    {
        var viewModel = CreateViewModel();
        viewModel.OutputDirectory = " ";

        await viewModel.GenerateKeysCommand.ExecuteAsync(null);

        Assert.Equal("Please choose an output directory.", viewModel.StatusMessage);
        Assert.False(viewModel.IsToastSuccess);
        Assert.Empty(viewModel.GeneratedFiles);
    }

    [Fact]
    public async Task GenerateKeys_WhenGenerationFails_ReportsTheError()
    {
        Directory.CreateDirectory(_outputDirectory);
        var blockingFile = Path.Combine(_outputDirectory, "not-a-folder");
        File.WriteAllText(blockingFile, string.Empty);
        var viewModel = CreateViewModel();
        viewModel.OutputDirectory = blockingFile;

        await viewModel.GenerateKeysCommand.ExecuteAsync(null);

        Assert.StartsWith("Key generation failed: ", viewModel.StatusMessage);
        Assert.False(viewModel.IsToastSuccess);
        Assert.Empty(viewModel.GeneratedFiles);
    }

    [Fact]
    public async Task CopySelectedFileContent_PutsTheFileTextOnTheClipboard()
    {
        var viewModel = CreateViewModel();
        Assert.False(viewModel.CopySelectedFileContentCommand.CanExecute(null));

        Directory.CreateDirectory(_outputDirectory);
        var file = Path.Combine(_outputDirectory, "Key.Public.pem");
        File.WriteAllText(file, "key text");
        viewModel.SelectedGeneratedFile = file;
        Assert.True(viewModel.CopySelectedFileContentCommand.CanExecute(null));

        await viewModel.CopySelectedFileContentCommand.ExecuteAsync(null);

        Assert.Equal("key text", _clipboard.Text);
    }

    [Fact]
    public async Task CopySelectedFileContent_WhenTheFileIsGoneOrLocked_ReportsIt()
    {
        var viewModel = CreateViewModel();
        viewModel.SelectedGeneratedFile = Path.Combine(_outputDirectory, "Missing.Private.pem");

        await viewModel.CopySelectedFileContentCommand.ExecuteAsync(null);

        Assert.Equal("The selected file could not be found.", viewModel.StatusMessage);
        Assert.Null(_clipboard.Text);

        Directory.CreateDirectory(_outputDirectory);
        viewModel.SelectedGeneratedFile = Path.Combine(_outputDirectory, "Locked.Private.pem");
        using (new FileStream(viewModel.SelectedGeneratedFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await viewModel.CopySelectedFileContentCommand.ExecuteAsync(null);
        }

        Assert.StartsWith("Copy failed: ", viewModel.StatusMessage);
        Assert.False(viewModel.IsToastSuccess);
        Assert.Null(_clipboard.Text);
    }

    [Fact]
    public void Preferences_ComeBackInANewViewModel_AndAnUnreadableFileGivesTheDefaults()
    {
        var viewModel = CreateViewModel();
        viewModel.IsDarkTheme = true;
        viewModel.OutputDirectory = _outputDirectory;

        var restored = CreateViewModel();
        Assert.True(restored.IsDarkTheme);
        Assert.Equal(_outputDirectory, restored.OutputDirectory);

        var preferencesFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RsaKeyGenerationStudio", "preferences.json");
        File.WriteAllText(preferencesFile, "{ not json");
        var defaults = CreateViewModel();
        Assert.False(defaults.IsDarkTheme);
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), defaults.OutputDirectory);
    }

    private sealed class RecordingClipboardService : IClipboardService
    {
        public string? Text { get; private set; }

        public void SetText(string text)
        {
            Text = text;
        }
    }
}
