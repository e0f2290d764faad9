using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Selvedex.Bot.Configuration;

/// <summary>
/// Loads the configuration file, its <c>.local.json</c> companion and environment variables.
/// </summary>
/// <remarks>
/// <para>
/// Notes on JSON style: <c>JsonDocument</c> does not support comments or trailing commas by
/// default. This loader enables both — so the same file can be written with comments and
/// trailing commas or as strict JSON, whichever the user prefers.
/// </para>
/// </remarks>
public static class ConfigLoader
{
    /// <summary>
    /// Reads the base file, then its ".local.json" companion, then environment variables; each
    /// later source overwrites only the keys it sets. The returned warnings list is never null, and
    /// an unreadable or non-object file throws instead of warning.
    /// </summary>
    public static BotConfig Load(string path, out List<string> warnings)
    {
        warnings = [];
        var config = new BotConfig();

        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream, ParseOptions);
            ApplyJson(config, doc.RootElement, warnings);
        }
        else
        {
            warnings.Add($"config file '{path}' not found; using defaults plus environment variables");
        }

        // Path.ChangeExtension with null strips only the last extension, so "config/bot.json"
        // gives "config/bot.local.json" and a path with no extension just gets the suffix
        // appended.
        var localPath = Path.ChangeExtension(path, null) + ".local.json";
        if (File.Exists(localPath))
        {
            using var stream = File.OpenRead(localPath);
            using var doc = JsonDocument.Parse(stream, ParseOptions);
            ApplyJson(config, doc.RootElement, warnings);
        }

        // Runs last so environment variables win over both files, and after both files so the
        // credential origin sees the final key values.
        ApplyEnvironment(config);
        return config;
    }

    // ---- JSON -------------------------------------------------------------------------------

    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static void ApplyJson(BotConfig config, JsonElement root, List<string> warnings)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("The configuration root must be a JSON object.");

        foreach (var property in root.EnumerateObject())
        {
            // Any key starting with an underscore is skipped at every level, so "_comment" never
            // reaches the switch and needs no case of its own.
            if (property.Name.StartsWith('_'))
                continue; // comment keys such as "_comment"

            // Section and key names are matched case-insensitively by lowering them with the
            // invariant culture; if the same section appears twice, the later one overwrites the
            // earlier one's keys.
            switch (property.Name.ToLowerInvariant())
            {
                case "$schema":
                case "_comment":
                    break;
                case "alpaca":
                    ReadAlpaca(config, property.Value, warnings);
                    break;
                case "engine":
                    ReadEngine(config, property.Value, warnings);
                    break;
                case "risk":
                    ReadRisk(config, property.Value, warnings);
                    break;
                case "logging":
                    ReadLogging(config, property.Value, warnings);
                    break;
                case "ui":
                    ReadUi(config, property.Value, warnings);
                    break;
                case "symbols":
                    ReadSymbols(config, property.Value, warnings);
                    break;
                default:
                    warnings.Add($"unknown config section '{property.Name}'");
                    break;
            }
        }
    }

    private static void ReadAlpaca(BotConfig config, JsonElement e, List<string> warnings)
    {
        foreach (var p in Properties(e, "alpaca", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "keyid": config.Alpaca.KeyId = Str(p); break;
                case "secretkey": config.Alpaca.SecretKey = Str(p); break;
                case "paper": config.Alpaca.Paper = Bool(p); break;
                case "datafeed": config.Alpaca.DataFeed = Str(p); break;
                case "tradingbaseurl": config.Alpaca.TradingBaseUrlOverride = Str(p); break;
                case "databaseurl": config.Alpaca.DataBaseUrlOverride = Str(p); break;
                case "requestsperminute": config.Alpaca.RequestsPerMinute = Int(p); break;
                // Fractional seconds are kept here, so 2.5 becomes a 2.5-second timeout.
                case "httptimeoutseconds": config.Alpaca.HttpTimeout = TimeSpan.FromSeconds(Num(p)); break;
                case "maxretries": config.Alpaca.MaxRetries = Int(p); break;
                default: warnings.Add($"unknown key 'alpaca.{p.Name}'"); break;
            }
        }
    }

    private static void ReadEngine(BotConfig config, JsonElement e, List<string> warnings)
    {
        var o = config.Engine;
        foreach (var p in Properties(e, "engine", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "assetclass": o.AssetClass = Str(p); break;
                case "timeframe": o.TimeFrame = Str(p); break;
                case "warmupbars": o.WarmupBars = Int(p); break;
                case "tradeonlyregularhours": o.TradeOnlyRegularHours = Bool(p); break;
                // Both spellings set the same field, so a file written with the shorter key still
                // loads.
                case "flattenbeforeclosminutes":
                case "flattenbeforecloseminutes": o.FlattenBeforeCloseMinutes = Int(p); break;
                case "allowfractionalshares": o.AllowFractionalShares = Bool(p); break;
                case "usebracketorders": o.UseBracketOrders = Bool(p); break;
                case "entryordertype": o.EntryOrderType = Str(p); break;
                case "limitoffsetbps": o.LimitOffsetBps = Num(p); break;
                case "dryrun": o.DryRun = Bool(p); break;
                case "reconcileseconds": o.ReconcileSeconds = Int(p); break;
                case "statusseconds": o.StatusSeconds = Int(p); break;
                case "explainseconds": o.ExplainSeconds = Int(p); break;
                case "maxquoteageseconds": o.MaxQuoteAgeSeconds = Int(p); break;
                case "closeonshutdown": o.CloseOnShutdown = Bool(p); break;
                default: warnings.Add($"unknown key 'engine.{p.Name}'"); break;
            }
        }
    }

    private static void ReadRisk(BotConfig config, JsonElement e, List<string> warnings)
    {
        var r = config.Risk;
        foreach (var p in Properties(e, "risk", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "maxriskpertradepct": r.MaxRiskPerTradePct = Num(p); break;
                case "stakepct": r.StakePct = Num(p); break;
                case "stakeamount": r.StakeAmount = Num(p); break;
                case "maxpositionnotionalpct": r.MaxPositionNotionalPct = Num(p); break;
                case "maxgrossexposurepct": r.MaxGrossExposurePct = Num(p); break;
                case "maxopenpositions": r.MaxOpenPositions = Int(p); break;
                case "maxtradesperday": r.MaxTradesPerDay = Int(p); break;
                case "maxtradespersymbolperday": r.MaxTradesPerSymbolPerDay = Int(p); break;
                case "maxdailylosspct": r.MaxDailyLossPct = Num(p); break;
                case "maxdailyprofitpct": r.MaxDailyProfitPct = Num(p); break;
                case "minsecondsbetweenentries": r.MinSecondsBetweenEntries = Int(p); break;
                case "maxrelativespread": r.MaxRelativeSpread = Num(p); break;
                case "minprice": r.MinPrice = Num(p); break;
                case "maxprice": r.MaxPrice = Num(p); break;
                case "minordernotional": r.MinOrderNotional = Num(p); break;
                case "maxordernotional": r.MaxOrderNotional = Num(p); break;
                case "allowshorting": r.AllowShorting = Bool(p); break;
                case "defaultstoppct": r.DefaultStopPct = Num(p); break;
                case "maxstopdistancepct": r.MaxStopDistancePct = Num(p); break;
                default: warnings.Add($"unknown key 'risk.{p.Name}'"); break;
            }
        }
    }

    private static void ReadLogging(BotConfig config, JsonElement e, List<string> warnings)
    {
        var l = config.Logging;
        foreach (var p in Properties(e, "logging", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "level": l.Level = Str(p); break;
                case "console": l.Console = Bool(p); break;
                case "directory": l.Directory = Str(p); break;
                case "file": l.File = Str(p); break;
                case "tradejournal": l.TradeJournal = Str(p); break;
                case "decisionlog": l.DecisionLog = Str(p); break;
                case "executionlog": l.ExecutionLog = Str(p); break;
                case "maxfilesizemb": l.MaxFileSizeMb = Int(p); break;
                case "maxfiles": l.MaxFiles = Int(p); break;
                case "logmarketdata": l.LogMarketData = Bool(p); break;
                case "logeverybar": l.LogEveryBar = Bool(p); break;
                case "statuslines": l.StatusLines = Int(p); break;
                case "bufferedlines": l.BufferedLines = Int(p); break;
                default: warnings.Add($"unknown key 'logging.{p.Name}'"); break;
            }
        }
    }

    private static void ReadUi(BotConfig config, JsonElement e, List<string> warnings)
    {
        var u = config.Ui;
        foreach (var p in Properties(e, "ui", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "url": u.Url = Str(p); break;
                case "autostartbot": u.AutoStartBot = Bool(p); break;
                case "openbrowser": u.OpenBrowser = Bool(p); break;
                default: warnings.Add($"unknown key 'ui.{p.Name}'"); break;
            }
        }
    }

    private static void ReadSymbols(BotConfig config, JsonElement e, List<string> warnings)
    {
        if (e.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("'symbols' must be an array.");

        // A later file's symbols array replaces the whole list rather than merging, so a local
        // file that lists one symbol leaves exactly one.
        config.Symbols.Clear();
        foreach (var item in e.EnumerateArray())
        {
            // Shorthand: "AAPL" → { "Symbol": "AAPL" }
            if (item.ValueKind == JsonValueKind.String)
            {
                // A JSON null inside the array is not a string, so it falls to the non-object
                // warning below rather than this branch.
                config.Symbols.Add(new SymbolConfig { Symbol = item.GetString() ?? string.Empty });
                continue;
            }
            if (item.ValueKind != JsonValueKind.Object)
            {
                warnings.Add("ignoring a non-object entry in 'symbols'");
                continue;
            }

            var sym = new SymbolConfig();
            foreach (var p in item.EnumerateObject())
            {
                if (p.Name.StartsWith('_'))
                    continue;
                switch (p.Name.ToLowerInvariant())
                {
                    case "symbol": sym.Symbol = Str(p); break;
                    case "strategy": sym.Strategy = Str(p); break;
                    case "enabled": sym.Enabled = Bool(p); break;
                    case "parameters":
                    case "params":
                        // A non-object "parameters" value is dropped without a warning.
                        if (p.Value.ValueKind != JsonValueKind.Object)
                            break;
                        foreach (var kv in p.Value.EnumerateObject())
                        {
                            if (kv.Name.StartsWith('_'))
                                continue;
                            // Parameters become doubles: true is 1, false is 0, numeric strings
                            // are parsed with the invariant culture, and anything else (null,
                            // arrays, objects, "abc") silently becomes 0.0. The last duplicate
                            // name wins.
                            sym.Parameters[kv.Name] = kv.Value.ValueKind switch
                            {
                                JsonValueKind.Number => kv.Value.GetDouble(),
                                JsonValueKind.True => 1,
                                JsonValueKind.False => 0,
                                JsonValueKind.String when double.TryParse(
                                        kv.Value.GetString(), NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out var d) => d,
                                _ => 0.0,
                            };
                        }
                        break;
                    default: warnings.Add($"unknown key 'symbols[].{p.Name}'"); break;
                }
            }
            config.Symbols.Add(sym);
        }
    }

    /// <summary>
    /// A section that is not an object produces a warning and yields nothing, so its defaults stay;
    /// underscore keys are filtered here for every section.
    /// </summary>
    private static IEnumerable<JsonProperty> Properties(JsonElement e, string section, List<string> warnings)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            warnings.Add($"'{section}' must be an object; ignored");
            yield break;
        }
        foreach (var p in e.EnumerateObject())
            if (!p.Name.StartsWith('_'))
                yield return p;
    }

    /// <summary>
    /// Numbers are turned into invariant text, so 5 becomes "5" and 1.5 becomes "1.5"; null,
    /// booleans, arrays and objects yield an empty string instead of throwing.
    /// </summary>
    private static string Str(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.String => p.Value.GetString() ?? string.Empty,
        JsonValueKind.Number => p.Value.GetDouble().ToString(CultureInfo.InvariantCulture),
        _ => string.Empty,
    };

    /// <summary>
    /// Accepts numbers, invariant numeric strings and booleans (true as 1, false as 0); anything
    /// else, including null or "abc", throws and aborts the whole load.
    /// </summary>
    private static double Num(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.Number => p.Value.GetDouble(),
        JsonValueKind.String when double.TryParse(p.Value.GetString(), NumberStyles.Float,
                                                  CultureInfo.InvariantCulture, out var d) => d,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => throw new InvalidOperationException($"'{p.Name}' must be a number."),
    };

    /// <summary>
    /// Rounds with banker's rounding, so 2.5 gives 2 and 3.5 gives 4; a value outside the int range
    /// gives an unspecified result from the cast rather than an exception.
    /// </summary>
    private static int Int(JsonProperty p) => (int)Math.Round(Num(p));

    /// <summary>
    /// A string counts as true only if it parses as "true" in any casing; "yes", "1" or garbage
    /// give false without an error.
    /// </summary>
    private static bool Bool(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => p.Value.GetDouble() != 0,
        JsonValueKind.String => bool.TryParse(p.Value.GetString(), out var b) && b,
        _ => throw new InvalidOperationException($"'{p.Name}' must be a boolean."),
    };

    // ---- environment variables --------------------------------------------------------------

    /// <summary>
    /// Environment variables override the configuration files.
    /// </summary>
    private static void ApplyEnvironment(BotConfig config)
    {
        // Tracks whether either key came from the environment; one environment value is enough to
        // report the pair as coming from the environment even if the other came from a file.
        var keyFromEnv = false;

        var keyId = Environment.GetEnvironmentVariable("APCA_API_KEY_ID");
        if (!string.IsNullOrWhiteSpace(keyId))
        {
            config.Alpaca.KeyId = keyId.Trim();
            keyFromEnv = true;
        }

        var secret = Environment.GetEnvironmentVariable("APCA_API_SECRET_KEY");
        if (!string.IsNullOrWhiteSpace(secret))
        {
            config.Alpaca.SecretKey = secret.Trim();
            keyFromEnv = true;
        }

        var hasKey = !string.IsNullOrWhiteSpace(config.Alpaca.KeyId)
            && !string.IsNullOrWhiteSpace(config.Alpaca.SecretKey);
        // The origin is None unless both key id and secret are non-blank after all sources are
        // applied.
        config.CredentialOrigin = !hasKey
            ? CredentialSource.None
            : keyFromEnv ? CredentialSource.Environment : CredentialSource.ConfigFile;

        if (TryEnvBool("SELVEDEX_PAPER", out var paper)) config.Alpaca.Paper = paper;
        if (TryEnvBool("SELVEDEX_DRY_RUN", out var dryRun)) config.Engine.DryRun = dryRun;

        var feed = Environment.GetEnvironmentVariable("SELVEDEX_DATA_FEED");
        if (!string.IsNullOrWhiteSpace(feed)) config.Alpaca.DataFeed = feed.Trim();

        var level = Environment.GetEnvironmentVariable("SELVEDEX_LOG_LEVEL");
        if (!string.IsNullOrWhiteSpace(level)) config.Logging.Level = level.Trim();
    }

    private static bool TryEnvBool(string name, out bool value)
    {
        var raw = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = false;
            return false;
        }
        // Any non-blank value outside this list, such as "no" or "Yes", sets the flag to false
        // rather than leaving the file value alone.
        value = raw.Trim() is "1" or "true" or "True" or "TRUE" or "yes" or "YES" or "on";
        return true;
    }
}
