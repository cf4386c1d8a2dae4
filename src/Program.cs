/*
 * Starts the WPF app by registering the preferences, clipboard, key generation, view model and
 * main window as singletons, handing the built provider to the toolkit's shared locator, then
 * resolving and showing the main window.
 */
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using RsaKeyGenerationStudio.Services;
using RsaKeyGenerationStudio.ViewModels;

namespace RsaKeyGenerationStudio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();

        services.AddSingleton<IAppPreferencesService, AppPreferencesService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<RsaKeyGenerationService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();

        // This must run before any resolve from Ioc.Default, and the locator accepts configuration
        // only once.
        Ioc.Default.ConfigureServices(services.BuildServiceProvider());

        // Resolving the window through the container lets its constructor dependencies be supplied
        // from the registrations above.
        var mainWindow = Ioc.Default.GetRequiredService<MainWindow>();
        mainWindow.Show();
    }
}
