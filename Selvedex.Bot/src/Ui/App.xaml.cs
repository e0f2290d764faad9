using System.IO;
using System.Windows;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Engine;
using Selvedex.Bot.Logging;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The program: loads the configuration and the credentials, starts the log, builds the
/// supervisor and the dashboard, and on exit stops the bot and drains the log.
/// </summary>
public partial class App : Application
{
    private BotSupervisor? _supervisor;

    /// <summary>
    /// The configuration file: the first command-line argument, else config.json beside the
    /// program. The settings page writes its changes here.
    /// </summary>
    public static string ConfigPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "config.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0)
        {
            ConfigPath = Path.GetFullPath(e.Args[0]);
        }

        BotConfig config;
        List<string> warnings;
        try
        {
            config = ConfigLoader.Load(ConfigPath, out warnings);
        }
        catch (Exception ex)
        {
            // Without a readable configuration there is nothing to show: say why and leave.
            MessageBox.Show("Non riesco a leggere la configurazione:\n\n" + ConfigPath + "\n\n" + ex.Message,
                "Selvedex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // Saved keys, when present for this paper/live mode, replace the file's.
        var credentials = CredentialResolver.Resolve(config);
        Log.Initialize(config.Logging);

        _supervisor = new BotSupervisor(config);
        var vm = new MainViewModel
        {
            Log = new LogViewModel(config.Logging.BufferedLines),
            StatusLines = config.Logging.StatusLines,
        };

        // Every log line also reaches the log page; the view model queues it until the
        // window's timer flushes it on the UI thread.
        _supervisor.AttachLogSink();
        _supervisor.EventLogged += vm.Log.Enqueue;

        foreach (var warning in warnings)
        {
            Log.Warn(warning);
        }

        Log.Info($"configuration {ConfigPath}; credentials: {credentials.Describe()}");

        var window = new MainWindow(_supervisor, vm);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The window is gone: stop the engine (cancel, wait, dispose), then write out the log.
        // The supervisor and the log never return to the UI thread, so waiting here is safe.
        _supervisor?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Log.ShutdownAsync().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
