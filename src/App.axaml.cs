using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorvoVo.Services;
using DorvoVo.ViewModels;
using DorvoVo.Views;

namespace DorvoVo;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow(new SettingsService(), new DialogService());
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Loads the settings, applies their theme and creates the window with its view model; the
    /// settings are written back when the window closes.
    /// </summary>
    public static MainWindow CreateMainWindow(SettingsService settingsService, IDialogService dialogService)
    {
        var settings = settingsService.Load();
        if (Current != null) Current.RequestedThemeVariant = settings.Theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        var viewModel = new MainViewModel(settings, settingsService, dialogService);
        var window = new MainWindow { DataContext = viewModel };
        window.Closed += (_, _) => viewModel.SaveSettings();
        return window;
    }
}
