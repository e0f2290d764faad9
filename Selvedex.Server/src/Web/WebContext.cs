/*
 * Holds the shared configuration, supervisor, log buffer, history, settings and the optional
 * callbacks the web layer uses. The read model is built once, on first access under a lock, and
 * reused afterwards. Strategy() picks the sample strategy or the current settings strategy by the
 * Sample flag.
 */
using Selvedex.Core.Baskets;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Settings;

namespace Selvedex.Server.Web;

/// <summary>
/// Tutto lo stato usato dalla dashboard (la "finestra web" del bot): configurazione,
/// supervisor, feed, il buffer degli eventi, lo storico dei trade, le impostazioni e
/// le azioni delegate (avvio, apprendimento).
/// </summary>
public sealed class WebContext
{
    public required BotConfig Config { get; init; }
    public required BotSupervisor Supervisor { get; init; }
    public required LogBuffer Log { get; init; }
    public required HistoryService History { get; init; }
    public required string ConfigPath { get; init; }
    public required SettingsRuntime Settings { get; init; }
    /// <summary>True per i dati di prova.</summary>
    public bool Sample { get; init; }
    public required Func<string, Task<CommandResult>> Start { get; init; }
    /// <summary>
    /// Optional members may be null; Context and Telegram are passed as they are to LiveReadModel.
    /// </summary>
    public Func<Task<CommandResult>>? Learn { get; init; }
    public IContextProvider? Context { get; init; }
    public Func<Selvedex.Core.Notifications.TelegramStatus>? Telegram { get; init; }
    /// <summary>Read-model iniettabile; se assente, <see cref="Read"/> ne crea uno.</summary>
    public IBotReadModel? ReadModel { get; init; }

    /// <summary>
    /// Guards only the one-time creation of _read.
    /// </summary>
    private readonly Lock _gate = new();
    private IBotReadModel? _read;

    /// <summary>Read-model creato alla prima lettura, sotto lock: quello iniettato, quello
    /// di prova oppure quello del motore reale.</summary>
    public IBotReadModel Read
    {
        get
        {
            using var scope = _gate.EnterScope();
            // Precedence: the injected ReadModel, then the sample model when Sample is set, then
            // the live model. The sample model gets StartedUtc as its start time.
            return _read ?? (this._read = ReadModel ?? (Sample
                ? new SampleReadModel(null, StartedUtc)
                : new LiveReadModel(Supervisor, Context, Telegram, Settings.DescribeSecrets)));
        }
    }
    
    public BasketStrategyConfig Strategy()
        => Sample ? SampleReadModel.FactoryStrategy : Settings.Strategy.Current();
    internal SnapshotHub Hub { get; set; }
    /// <summary>
    /// Set when the object is initialized unless given, and used as the sample model's start time.
    /// </summary>
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
}
