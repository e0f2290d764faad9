using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Engine;
using Selvedex.Bot.Logging;
using Selvedex.Bot.Ui.Pages;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The dashboard and the host of the pages. A timer brings the supervisor's snapshot and the
/// queued log lines to the screen; the window also carries out what the pages ask through
/// <see cref="IUiActions"/>.
/// </summary>
public partial class MainWindow : Window, IUiActions
{
    private readonly BotSupervisor _supervisor;
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _timer;
    private readonly NavItem _positions;
    private SettingsPage? _settings;

    public MainWindow(BotSupervisor supervisor, MainViewModel vm)
    {
        InitializeComponent();
        _supervisor = supervisor;
        _vm = vm;
        DataContext = vm;

        // Pages are built on first opening and inherit the window's DataContext, except the
        // status feed, which lists the events.
        _positions = new NavItem("Posizioni", "▦", () => new PositionsPage { Actions = this });
        Nav.ItemsSource = new[]
        {
            new NavItem("Stato", "◉", () => new StatusPage { Actions = this, DataContext = vm.Events }),
            _positions,
            new NavItem("Ordini", "☰", () => new OrdersPage()),
            new NavItem("Grafici", "▲", () => new ChartsPage { Actions = this }),
            new NavItem("Conto", "$", () => CreateAccountPage()),
            new NavItem("Registro", "≡", () => new LogPage { Actions = this }),
            new NavItem("Impostazioni", "⚙", () => CreateSettingsPage()),
        };
        Nav.SelectedIndex = 0;

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Refresh();
        Loaded += OnLoaded;
        Closed += (_, _) => _timer.Stop();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        _timer.Start();

        // Trading starts by itself only when the configuration asks for it.
        if (_supervisor.Config.Ui.AutoStartBot)
        {
            await ToggleAsync();
        }
    }

    /// <summary>One frame: the snapshot into the view model, the queued lines into the log.</summary>
    private void Refresh()
    {
        _vm.Apply(_supervisor.Snapshot());
        _vm.Log.Flush();
        _positions.Badge = _vm.OpenPositions > 0 ? _vm.OpenPositions.ToString(CultureInfo.CurrentCulture) : string.Empty;
    }

    private async void OnToggle(object sender, RoutedEventArgs e) => await ToggleAsync();

    /// <summary>AVVIA starts the bot, FERMA stops it; the button is off while either runs.</summary>
    private async Task ToggleAsync()
    {
        _vm.IsBusy = true;
        try
        {
            var state = _supervisor.State;
            CommandResult result;
            if (state is BotState.Running or BotState.Starting)
            {
                result = await _supervisor.StopAsync();
            }
            else
            {
                // A faulted run is cleared first, so its engine is disposed before a new one.
                if (state == BotState.Faulted)
                {
                    await _supervisor.StopAsync();
                }

                result = await _supervisor.StartAsync();
            }

            if (!result.Ok)
            {
                Log.Warn(result.Message);
            }
        }
        finally
        {
            _vm.IsBusy = false;
            Refresh();
        }
    }

    private AccountPage CreateAccountPage()
    {
        var page = new AccountPage();
        page.Describe(_supervisor.Config.Risk);
        return page;
    }

    private SettingsPage CreateSettingsPage()
    {
        _settings = new SettingsPage { Actions = this };
        RefreshSettings();
        return _settings;
    }

    /// <summary>Shows the settings again, after the credentials changed.</summary>
    private void RefreshSettings()
    {
        if (_settings == null)
        {
            return;
        }

        var config = _supervisor.Config;
        // Described from what the bot will use, which after a login may be keys not saved.
        var credentials = new CredentialLookup(
            !string.IsNullOrEmpty(config.Alpaca.KeyId) && !string.IsNullOrEmpty(config.Alpaca.SecretKey),
            config.CredentialOrigin,
            CredentialStore.Mask(config.Alpaca.KeyId));
        var about = $"Selvedex {typeof(App).Assembly.GetName().Version} — {_vm.Mode}, {config.Alpaca.TradingBaseUrl}";
        _settings.Refresh(config, "In uso: " + credentials.Describe(), "Chiavi salvate in: " + CredentialStore.FilePath, about);
    }

    // ---------------------------------------------------------------- IUiActions

    public async Task ClosePositionAsync(string symbol)
    {
        if (Ask($"Chiudere la posizione su {symbol}?\n\nGli ordini aperti sul simbolo vengono annullati e la posizione chiusa a mercato.") != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await _supervisor.ClosePositionAsync(symbol, CancellationToken.None);
        if (!result.Ok)
        {
            Warn(result.Message);
        }
    }

    /// <summary>
    /// The keys reach the engine at its next start: the running one keeps the keys it began with.
    /// </summary>
    public void ShowLogin()
    {
        var login = new LoginWindow(_supervisor.Config) { Owner = this };
        if (login.ShowDialog() == true)
        {
            Log.Info("credentials updated; they apply from the next start of the bot");
            RefreshSettings();
        }
    }

    public void ForgetCredentials()
    {
        var paper = _supervisor.Config.Alpaca.Paper;
        if (Ask($"Cancellare le chiavi salvate per l'ambiente {(paper ? "PAPER" : "LIVE")}?") != MessageBoxResult.Yes)
        {
            return;
        }

        if (!CredentialStore.Clear(paper))
        {
            Warn("Non ci sono chiavi salvate per questo ambiente.");
            return;
        }

        // The keys already loaded stay in use until the program is closed.
        Log.Info("saved credentials deleted; the keys in memory stay in use until the program closes");
        RefreshSettings();
    }

    public void OpenConfigFile()
    {
        if (!File.Exists(App.ConfigPath))
        {
            Warn("Il file di configurazione non esiste:\n" + App.ConfigPath + "\n\nIl bot usa i valori predefiniti.");
            return;
        }

        Open(App.ConfigPath);
    }

    public void OpenLogFolder()
    {
        var folder = _supervisor.Config.Logging.ResolveDirectory();
        Directory.CreateDirectory(folder);
        Open(folder);
    }

    public void OpenLogFile()
    {
        var file = Log.FilePath;
        if (file == null || !File.Exists(file))
        {
            Warn("Il registro su file è disattivato o non è ancora stato scritto.");
            return;
        }

        Open(file);
    }

    /// <summary>
    /// Writes the chosen folder into the configuration; the log moves there at the next start.
    /// </summary>
    public void ChangeLogDirectory()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Cartella del registro",
            InitialDirectory = _supervisor.Config.Logging.ResolveDirectory(),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            ConfigWriter.SetLogDirectory(App.ConfigPath, dialog.FolderName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Warn("Non sono riuscito a salvare:\n\n" + ex.Message);
            return;
        }

        MessageBox.Show(this, $"Cartella del registro salvata in:\n{App.ConfigPath}\n\nVale dal prossimo avvio dell'applicazione.",
            "Selvedex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>One window per symbol: asking again brings the open one forward.</summary>
    public void OpenChartWindow(string symbol)
    {
        foreach (var open in OwnedWindows.OfType<ChartWindow>())
        {
            if (string.Equals(open.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                open.Activate();
                return;
            }
        }

        var chart = _vm.Charts.FirstOrDefault(c => string.Equals(c.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        if (chart == null)
        {
            Warn($"Nessun grafico per {symbol}.");
            return;
        }

        new ChartWindow(chart) { Owner = this, Width = 900, Height = 500 }.Show();
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Opens a file or folder with the program Windows associates with it.</summary>
    private void Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            Warn($"Non riesco ad aprire {path}:\n\n{ex.Message}");
        }
    }

    private MessageBoxResult Ask(string question) =>
        MessageBox.Show(this, question, "Selvedex", MessageBoxButton.YesNo, MessageBoxImage.Question);

    private void Warn(string message) =>
        MessageBox.Show(this, message, "Selvedex", MessageBoxButton.OK, MessageBoxImage.Warning);
}
