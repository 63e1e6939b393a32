using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;
using TorraNex.Desktop.Views;

namespace TorraNex.Desktop;

public partial class App : Application
{
    /// <summary>The program's composition, for the few views that reach a service without a view-model.</summary>
    public static ServiceProvider Services { get; private set; } = null!;

    // Kept for the life of the program: the timer and the OS hooks sign the session out.
    private IdleSessionMonitor? _idleMonitor;
    private OsSessionNotifier? _osNotifier;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Services = AppComposition.Build(AppPaths.DatabasePath);
            Services.GetRequiredService<DatabaseInitializer>().MigrateAndConfigure();
            Services.GetRequiredService<UiCultureService>().ApplySavedCulture();
            ThemeApplier.Apply(ThemePreference.Normalize(Services.GetRequiredService<PreferencesService>().Get(PreferenceKeys.Theme)));

            var root = Services.GetRequiredService<RootViewModel>();
            var sessions = Services.GetRequiredService<ISessionManager>();
            var auth = Services.GetRequiredService<AuthAppService>();
            _idleMonitor = new IdleSessionMonitor(sessions, auth, root.OnSessionInvalidated);
            _osNotifier = new OsSessionNotifier(sessions, auth, root.OnSessionInvalidated);
            root.Start();

            var window = new MainWindow { DataContext = root };
            // Keys and clicks anywhere count as activity for the idle sign-out.
            window.AddHandler(InputElement.KeyDownEvent, (_, _) => sessions.TouchActivity(), RoutingStrategies.Tunnel, true);
            window.AddHandler(InputElement.PointerPressedEvent, (_, _) => sessions.TouchActivity(), RoutingStrategies.Tunnel, true);
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
