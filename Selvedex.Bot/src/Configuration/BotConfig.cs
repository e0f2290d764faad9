using System.IO;
using Selvedex.Alpaca;
using Selvedex.Core.Market;
using Selvedex.Core.Risk;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Configuration;

public sealed class BotConfig
{
    public AlpacaOptions Alpaca { get; set; } = new();
    public EngineOptions Engine { get; set; } = new();
    public RiskLimits Risk { get; set; } = new();
    public LoggingOptions Logging { get; set; } = new();
    public UiOptions Ui { get; set; } = new();
    public List<SymbolConfig> Symbols { get; set; } = [];

    /// <summary>Where the API key pair was resolved from.</summary>
    public CredentialSource CredentialOrigin { get; set; }

    /// <summary>
    /// Lazily re-evaluated on every access, so it reflects later edits to Symbols.
    /// </summary>
    public IEnumerable<SymbolConfig> EnabledSymbols => Symbols.Where(s => s.Enabled);

    /// <summary>
    /// Fails fast with a message precise enough to act on.
    /// </summary>
    public BotConfig Validate()
    {
        // Sections are validated before symbols, so a section error surfaces first.
        Alpaca.Validate();
        Risk.Validate();
        Engine.Validate();
        Ui.Validate();
        Logging.Validate();

        var enabled = EnabledSymbols.ToList();
        if (enabled.Count == 0)
        {
            throw new InvalidOperationException("No enabled symbols in the configuration.");
        }

        // Case-insensitive, so "spy" and "SPY" count as duplicates; disabled entries are not
        // checked.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in enabled)
        {
            if (string.IsNullOrWhiteSpace(symbol.Symbol))
            {
                throw new InvalidOperationException("A symbol entry has an empty 'symbol'.");
            }

            if (!seen.Add(symbol.Symbol))
            {
                throw new InvalidOperationException($"Symbol '{symbol.Symbol}' is configured more than once.");
            }

            if (!StrategyFactory.IsKnown(symbol.Strategy))
            {
                throw new InvalidOperationException(
                    $"Symbol '{symbol.Symbol}' uses unknown strategy '{symbol.Strategy}'. " +
                    $"Available: {string.Join(", ", StrategyFactory.Available)}.");
            }
        }

        return this;
    }
}

/// <summary>Behaviour of the execution engine, independent of the broker and of strategies.</summary>
public sealed class EngineOptions
{
    /// <summary>
    /// <c>us_equity</c> for the US stock/ETF market (the default) or <c>crypto</c> for the
    /// 24/7 spot market.
    /// </summary>
    public string AssetClass { get; set; } = "us_equity";

    /// <summary>Bar size requested from the real-time feed.</summary>
    public string TimeFrame { get; set; } = "1Min";

    /// <summary>Historical bars replayed through each strategy at start-up.</summary>
    public int WarmupBars { get; set; } = 300;

    /// <summary>When true, no order is ever sent; the full decision path runs (paper-safe rehearsal).</summary>
    public bool DryRun { get; set; }

    /// <summary>Whether entry orders attach a stop-loss leg.</summary>
    public bool UseBracketOrders { get; set; } = true;

    /// <summary>
    /// <c>limit</c> (default) or <c>market</c>.
    /// </summary>
    public string EntryOrderType { get; set; } = "limit";

    /// <summary>
    /// Offset, in basis points, applied when pricing limit entries; between 0 and 500.
    /// </summary>
    public double LimitOffsetBps { get; set; } = 5;

    /// <summary>Account/position reconciliation interval.</summary>
    public int ReconcileSeconds { get; set; } = 30;

    /// <summary>
    /// Status-line cadence, in seconds.
    /// </summary>
    public int StatusSeconds { get; set; } = 60;

    /// <summary>
    /// Decision-explanation cadence, in seconds.
    /// </summary>
    public int ExplainSeconds { get; set; } = 5;

    /// <summary>
    /// Maximum age, in seconds, of the quote a bar is evaluated against.
    /// </summary>
    public int MaxQuoteAgeSeconds { get; set; } = 30;

    /// <summary>Flatten everything on graceful shutdown (Ctrl+C / SIGTERM).</summary>
    public bool CloseOnShutdown { get; set; }

    /// <summary>
    /// Flatten all positions this many minutes before the regular session closes.
    /// </summary>
    public int FlattenBeforeCloseMinutes { get; set; } = 10;

    /// <summary>Trade only during regular market hours.</summary>
    public bool TradeOnlyRegularHours { get; set; } = true;

    /// <summary>Allow fractional quantities; required when trading crypto.</summary>
    public bool AllowFractionalShares { get; set; }

    /// <summary>
    /// Any value other than crypto or us_crypto, including a typo, silently resolves to US equity;
    /// Validate does not reject it.
    /// </summary>
    public Selvedex.Core.Market.AssetClass ResolvedAssetClass =>
        AssetClass.Trim().ToLowerInvariant() is "crypto" or "us_crypto"
            ? Selvedex.Core.Market.AssetClass.Crypto
            : Selvedex.Core.Market.AssetClass.UsEquity;

    /// <summary>
    /// The fallback only matters when Validate has not run, since Validate rejects an unparseable
    /// frame.
    /// </summary>
    public Selvedex.Core.Market.TimeFrame ResolvedTimeFrame =>
        TimeFrameExtensions.TryParse(TimeFrame, out var frame) ? frame : Selvedex.Core.Market.TimeFrame.OneMinute;

    public bool UseLimitEntries => EntryOrderType.Trim().Equals("limit", StringComparison.OrdinalIgnoreCase);

    public void Validate()
    {
        if (!TimeFrameExtensions.TryParse(TimeFrame, out _))
        {
            throw new InvalidOperationException($"engine.timeFrame '{TimeFrame}' is not supported.");
        }

        // This check is case-sensitive and "Limit" fails it, while UseLimitEntries compares
        // ignoring case.
        if (EntryOrderType.Trim() is not ("limit" or "market"))
        {
            throw new InvalidOperationException("engine.entryOrderType must be 'limit' or 'market'.");
        }

        if (WarmupBars is < 0 or > 10_000)
        {
            throw new InvalidOperationException("engine.warmupBars must be between 0 and 10000.");
        }

        if (LimitOffsetBps is < 0d or > 500d)
        {
            throw new InvalidOperationException("engine.limitOffsetBps must be between 0 and 500.");
        }

        if (ReconcileSeconds < 5)
        {
            throw new InvalidOperationException("engine.reconcileSeconds must be at least 5.");
        }

        // Crypto quantities are fractional, so whole-share mode cannot trade them.
        if (ResolvedAssetClass == Selvedex.Core.Market.AssetClass.Crypto && !AllowFractionalShares)
        {
            throw new InvalidOperationException("engine.allowFractionalShares must be true when engine.assetClass is 'crypto'.");
        }
    }
}

/// <summary>
/// The local HTTP surface (status, controls, settings, log view).
/// </summary>
public sealed class UiOptions
{
    /// <summary>Address the local HTTP surface binds to.</summary>
    public string Url { get; set; } = "http://localhost:5088";

    public bool OpenBrowser { get; set; } = true;

    /// <summary>
    /// Start trading as soon as the app opens. Off by default: starting live trading should be an
    /// explicit action.
    /// </summary>
    public bool AutoStartBot { get; set; }

    public void Validate()
    {
        // Only http and https URLs pass; a relative URL or any other scheme is rejected.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException($"ui.url '{Url}' is not a valid http(s) URL.");
        }
    }
}

/// <summary>Where logs, the trade journal and the analytics CSVs go.</summary>
public sealed class LoggingOptions
{
    public bool Console { get; set; }

    public bool LogMarketData { get; set; }

    public string Level { get; set; } = "info";

    /// <summary>
    /// Root log directory. Relative paths resolve against the application base directory, which
    /// does not depend on where the process is started from.
    /// </summary>
    public string Directory { get; set; } = "logs";

    /// <summary>
    /// Base name of the human-readable log under <c>Directory</c>.
    /// </summary>
    public string File { get; set; } = "selvedex.log";

    /// <summary>One JSON object per fill — the file operators grep when reconstructing a day.</summary>
    public string TradeJournal { get; set; } = "trades.jsonl";

    /// <summary>Per-bar decision journal: signal, diagnostics, position, equity. CSV.</summary>
    public string DecisionLog { get; set; } = "decisions.csv";

    /// <summary>Per-order outcome journal: risk verdict and broker outcome. CSV.</summary>
    public string ExecutionLog { get; set; } = "executions.csv";

    /// <summary>
    /// Rollover threshold, in MiB.
    /// </summary>
    public int MaxFileSizeMb { get; set; } = 32;

    public int MaxFiles { get; set; } = 10;

    /// <summary>
    /// Emit a heartbeat line for every closed bar.
    /// </summary>
    public bool LogEveryBar { get; set; } = true;

    /// <summary>
    /// Lines of the most recent log shown in the status view.
    /// </summary>
    public int StatusLines { get; set; } = 200;

    /// <summary>
    /// Lines of application history the log page can browse.
    /// </summary>
    public int BufferedLines { get; set; } = 5_000;

    public string ResolveDirectory()
    {
        // An empty setting falls back to "logs" instead of the base directory itself.
        var directory = string.IsNullOrWhiteSpace(Directory) ? "logs" : Directory;
        return Path.IsPathRooted(directory) ? directory : Path.Combine(AppContext.BaseDirectory, directory);
    }

    /// <summary>
    /// Null means that journal is disabled; AnalyticsLog treats null as "do not open".
    /// </summary>
    public string? ResolvePath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        return Path.IsPathRooted(fileName) ? fileName : Path.Combine(ResolveDirectory(), fileName);
    }

    public void Validate()
    {
        // 0 is allowed here; its meaning is left to the rolling logger.
        if (MaxFileSizeMb is < 0 or > 4096)
        {
            throw new InvalidOperationException("logging.maxFileSizeMb must be between 0 and 4096.");
        }

        if (MaxFiles is < 1 or > 500)
        {
            throw new InvalidOperationException("logging.maxFiles must be between 1 and 500.");
        }

        if (StatusLines is < 20 or > 5_000)
        {
            throw new InvalidOperationException("logging.statusLines must be between 20 and 5000.");
        }

        if (BufferedLines is < 100 or > 200_000)
        {
            throw new InvalidOperationException("logging.bufferedLines must be between 100 and 200000.");
        }

        // The status strip is a view over the buffer, so the buffer must be at least as long.
        if (BufferedLines < StatusLines)
        {
            throw new InvalidOperationException(
                "logging.bufferedLines must be >= logging.statusLines: the log page cannot hold less history than the status strip.");
        }
    }
}

public sealed class SymbolConfig
{
    public string Symbol { get; set; } = string.Empty;

    public string Strategy { get; set; } = "ema-cross";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Parameter keys match case-insensitively; a dictionary replaced through deserialisation may
    /// not keep this comparer.
    /// </summary>
    public Dictionary<string, double> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public StrategyParameters ToStrategyParameters() =>
        new StrategyParameters(Parameters);
}
