using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;
using BeltaVik.App.Views;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;

namespace BeltaVik.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ErrorLog.Watch();
            var model = Compose();
            var window = new MainWindow { DataContext = model };
            model.Launcher = window.Launcher;
            model.Clipboard = window.Clipboard;
            window.SizeChanged += (_, e) => model.AvailableWidth = e.NewSize.Width;
            window.KeyDown += (_, e) => e.Handled = e.Key == Key.Escape && model.GoBack();
            window.Opened += async (_, _) =>
            {
                await model.StartCommand.ExecuteAsync(null);
                if (model.Status == Reachability.Online)
                    await model.CleanLeftovers();
            };
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The real checks of this machine and its network, their files in the settings folder,
    /// and the window's language chosen before the view model reads it.</summary>
    public static MainViewModel Compose()
    {
        Localizer.Instance.SetLanguage(Languages.Find(AppSettings.Read().Language)
            ?? Languages.ForCulture(CultureInfo.CurrentUICulture));
        var folder = AppSettings.Folder;
        var platform = new SystemPlatform();
        var https = new HttpClient();
        // The plain probe reads a redirect's Location itself.
        var server = new ServerProbe(https, new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }));
        var knowledge = new KnowledgeBase(platform);
        var history = new HistoryStore(folder);
        var leftovers = new Leftovers(folder);
        return new MainViewModel(server, new CheckRunner(platform, server, knowledge, history, https, folder),
            knowledge, history, platform, new Reach(server, leftovers), leftovers, new Submissions(folder));
    }
}
