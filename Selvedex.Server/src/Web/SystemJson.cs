/*
 * Turns one moment of the bot's state into a single UTF-8 JSON object for the dashboard. Build
 * first takes one snapshot each of the engine status, market context, Telegram status and secrets
 * from the read model. It then writes the sections in a fixed order: engine, api, feeds, telegram,
 * secrets, process, disk, log, web and about. When no live engine view exists, each section falls
 * back to configuration values, empty strings, zeros or nulls, so the keys stay present. Build
 * info comes from the server assembly's attributes and feeds both the process and about sections.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;
using Selvedex.Engine.Settings;

namespace Selvedex.Server.Web;

internal static class SystemJson
{
    /// <summary>
    /// Web-layer counters the caller supplies, because this class keeps no state of its own.
    /// </summary>
    public sealed record WebCounters(int SseClients, long FramesSent, long LastFrameBytes);

    public static byte[] Build(WebContext ctx, DiskProbe disk, WebCounters web, DateTime now)
    {
        // All read-model calls happen here, before writing starts, so each section uses the same
        // snapshot for the whole document.
        IBotReadModel read = ctx.Read;
        EngineStatus status = read.Engine();
        EngineView? view = status.Live;
        ContextView context = read.Context();
        TelegramStatus telegram = read.Telegram();
        SecretsSummary secrets = read.Secrets();
        return Json.Bytes(w =>
        {
            Json.TimeOrNull(w, "asOfUtc", now);
            Engine(w, ctx, status, view, now);
            Api(w, ctx, view, now);
            Feeds(w, context);
            Telegram(w, telegram);
            SettingsService.WriteSecrets(w, "secrets", secrets);
            Process(w, ctx, now);
            // The disk probe is checked once per snapshot, and that reading is handed to the disk
            // section.
            Disk(w, ctx, disk.Check());
            w.WriteStartObject("log");
            w.WriteNumber("enqueued", Log.Enqueued);
            w.WriteNumber("dropped", Log.Dropped);
            w.WriteNumber("bufferLines", ctx.Log.Count);
            w.WriteNumber("bufferCapacity", ctx.Log.Capacity);
            // The minimum log level is written as its lowercased enum name.
            w.WriteString("level", Log.Minimum.ToString().ToLowerInvariant());
            w.WriteEndObject();
            w.WriteStartObject("web");
            w.WriteNumber("sseClients", web.SseClients);
            w.WriteNumber("framesSent", web.FramesSent);
            w.WriteNumber("lastFrameBytes", web.LastFrameBytes);
            w.WriteEndObject();
            About(w);
        });
    }

    /// <summary>
    /// Writes the engine section. A null view means there is no live engine, so fields fall back to
    /// the configured account, the strategy's preset, the Close orphan policy, empty strings,
    /// false or zero.
    /// </summary>
    private static void Engine(Utf8JsonWriter w, WebContext ctx, EngineStatus status, EngineView? v, DateTime now)
    {
        w.WriteStartObject("engine");
        w.WriteString("state", status.State.ToString().ToLowerInvariant());
        w.WriteString("account", v?.Account ?? ctx.Config.Run.Mode.Account());
        w.WriteString("runId", v?.RunId ?? string.Empty);
        w.WriteString("strategyHash", v?.StrategyHash ?? string.Empty);
        w.WriteString("preset", (v?.Preset ?? ctx.Strategy().Preset).ToString());
        // The start time is reported only while the engine is active. When stopped, the field is
        // written through the null path even if an old start time remains.
        Json.TimeOrNull(w, "startedUtc", status.Active ? status.StartedUtc : null);
        // Uptime is clamped at zero so a start time later than now never gives a negative value,
        // then rounded with Math.Round's default banker's rounding. For example, 90.6 s gives 91
        // and 90.5 s gives 90.
        w.WriteNumber("uptimeSeconds",
            status.Active && status.StartedUtc is { } back ? Math.Round(Math.Max(0, (now - back).TotalSeconds)) : 0);
        Json.TimeOrNull(w, "lastTickUtc", v?.TickUtc);
        Json.AgeOrNull(w, "tickAgeSeconds", v?.TickUtc, now);
        Json.TimeOrNull(w, "heartbeatUtc", v?.HeartbeatUtc);
        Json.AgeOrNull(w, "heartbeatAgeSeconds", v?.HeartbeatUtc, now);
        w.WriteNumber("heartbeatSeconds", v?.HeartbeatSeconds ?? 0);
        // The stale threshold is derived from the heartbeat interval by HealthRules, and is zero
        // when there is no live view.
        w.WriteNumber("heartbeatStaleSeconds", v is null ? 0 : HealthRules.HeartbeatStaleSeconds(v.HeartbeatSeconds));
        w.WriteBoolean("recoveryPending", v?.RecoveryPending ?? false);
        w.WriteString("recoveryCause", v?.RecoveryCause ?? string.Empty);
        w.WriteString("entriesBlockedReason", v?.Alarms.EntriesBlockedReason ?? string.Empty);
        Json.TimeOrNull(w, "entriesBlockedUntilUtc", v?.Alarms.EntriesBlockedUntilUtc);
        w.WriteBoolean("paused", v?.Alarms.Paused ?? false);
        w.WriteBoolean("autostart", ctx.Config.Run.Autostart);
        w.WriteString("orphanPolicy", (v?.OrphanPolicy ?? OrphanPolicy.Close).ToString());
        w.WriteString("instanceLock", v?.InstanceLock ?? string.Empty);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes broker API health. Without a view, ApiView.Unknown supplies the latency, skew, error
    /// and quota values, while endpoint and account come from configuration.
    /// </summary>
    private static void Api(Utf8JsonWriter w, WebContext ctx, EngineView? v, DateTime now)
    {
        ApiView api = v?.Api ?? ApiView.Unknown;
        w.WriteStartObject("api");
        w.WriteString("endpoint", v?.Endpoint ?? ctx.Config.Etoro.BaseUrl);
        w.WriteString("account", v?.Account ?? ctx.Config.Run.Mode.Account());
        // The state field uses the fixed literal when there is no view, not api.State, even though
        // api then holds ApiView.Unknown.
        w.WriteString("state", v is null ? "fermo" : api.State);
        Json.Num(w, "latencyMs", api.Http.LastLatencyMs, 1);
        Json.Num(w, "latencyAvg1mMs", api.Http.AverageLatencyMs, 1);
        Json.Num(w, "clockSkewSeconds", api.ClockSkewSeconds, 2);
        // The skew limit comes from the strategy while stopped, and from the engine's own view
        // while running.
        w.WriteNumber("clockSkewMaxSeconds", v is null ? ctx.Strategy().ClockSkewMaxSeconds : api.ClockSkewMaxSeconds);
        // Reports the larger of the engine-level and HTTP-level failure counters. For example, 2
        // and 5 give 5.
        w.WriteNumber("consecutiveErrors", Math.Max(api.ConsecutiveErrors, api.Http.ConsecutiveFailures));
        // lastError is always present: it is an object with a round-trip timestamp and a
        // single-line message, or an explicit null.
        if (api.Http.LastError is { } error)
        {
            w.WriteStartObject("lastError");
            w.WriteString("utc", error.Utc.ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("message", Log.SingleLine(error.Message));
            w.WriteEndObject();
        }
        else w.WriteNull("lastError");
        w.WriteStartArray("quotas");
        foreach (Selvedex.Core.Broker.QuotaUsage quota in api.Http.Quotas)
        {
            w.WriteStartObject();
            w.WriteString("name", quota.Name);
            w.WriteNumber("used", quota.Used);
            w.WriteNumber("limit", quota.Limit);
            // The quota window is rounded to whole seconds.
            w.WriteNumber("windowSeconds", Math.Round(quota.WindowSeconds));
            Json.TimeOrNull(w, "pausedUntilUtc", quota.PausedUntilUtc);
            w.WriteNumber("count429", quota.Count429);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static void Feeds(Utf8JsonWriter w, ContextView context)
    {
        w.WriteStartArray("feeds");
        // One object per feed, in the order the context view lists them. An empty list gives an
        // empty array.
        foreach (FeedSourceState feed in context.Feeds)
        {
            w.WriteStartObject();
            w.WriteString("name", feed.Name);
            w.WriteString("kind", feed.Kind);
            w.WriteString("currency", feed.Currency);
            w.WriteString("host", feed.Host);
            Json.TimeOrNull(w, "lastRequestUtc", feed.LastRequestUtc);
            Json.TimeOrNull(w, "lastSuccessUtc", feed.LastSuccessUtc);
            w.WriteNumber("failures", feed.Failures);
            Json.TimeOrNull(w, "backoffUntilUtc", feed.BackoffUntilUtc);
            // robotsAllowed is tri-state: true or false once known, and an explicit null while
            // unknown.
            if (feed.RobotsAllowed is { } allowed) w.WriteBoolean("robotsAllowed", allowed);
            else w.WriteNull("robotsAllowed");
            w.WriteString("lastError", Log.SingleLine(feed.LastError));
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static void Telegram(Utf8JsonWriter w, TelegramStatus t)
    {
        w.WriteStartObject("telegram");
        w.WriteBoolean("configured", t.Configured);
        w.WriteBoolean("enabled", t.Enabled);
        w.WriteBoolean("commands", t.Commands);
        w.WriteBoolean("hourlyStatus", t.HourlyStatus);
        w.WriteBoolean("eventAlerts", t.EventAlerts);
        w.WriteNumber("dailySummaryUtcHour", t.DailySummaryUtcHour);
        w.WriteString("chatId", t.ChatId);
        w.WriteNumber("queued", t.Queued);
        w.WriteNumber("sent", t.Sent);
        w.WriteNumber("failed", t.Failed);
        Json.TimeOrNull(w, "lastDeliveredUtc", t.LastDeliveredUtc);
        w.WriteString("lastError", Log.SingleLine(t.LastError));
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes runtime figures taken live from the .NET runtime at call time, plus the build info
    /// from Build.
    /// </summary>
    private static void Process(Utf8JsonWriter w, WebContext ctx, DateTime now)
    {
        (string version, string info, string commit, string buildDate) = Build();
        GCMemoryInfo gc = GC.GetGCMemoryInfo();
        w.WriteStartObject("process");
        w.WriteString("version", version);
        w.WriteString("informationalVersion", info);
        w.WriteString("commit", commit);
        w.WriteString("buildDate", buildDate);
        w.WriteString("dotnet", Environment.Version.ToString());
        w.WriteString("os", Environment.OSVersion.ToString());
        w.WriteBoolean("container", AppPaths.InContainer);
        w.WriteNumber("pid", Environment.ProcessId);
        // Server uptime is measured from the web context's start time, clamped at zero and rounded
        // like engine uptime.
        w.WriteNumber("serverUptimeSeconds", Math.Round(Math.Max(0, (now - ctx.StartedUtc).TotalSeconds)));
        w.WriteNumber("workingSetBytes", Environment.WorkingSet);
        // Passing false reads the heap size without forcing a collection.
        w.WriteNumber("gcHeapBytes", GC.GetTotalMemory(false));
        w.WriteNumber("gen0", GC.CollectionCount(0));
        w.WriteNumber("gen1", GC.CollectionCount(1));
        w.WriteNumber("gen2", GC.CollectionCount(2));
        // GCMemoryInfo.Index is zero until a collection has happened, so NaN is passed instead of
        // a meaningless pause percentage.
        Json.Num(w, "gcPauseTimePct", gc.Index > 0 ? gc.PauseTimePercentage : double.NaN, 3);
        w.WriteNumber("threadPoolThreads", ThreadPool.ThreadCount);
        w.WriteString("timeZone", TimeZoneInfo.Local.Id);
        w.WriteEndObject();
    }

    private static void Disk(Utf8JsonWriter w, WebContext ctx, DiskProbe.Reading disk)
    {
        // Log file size is best effort. If the file is missing, or reading it throws an IO or
        // access error, logBytes stays null. Other exception types still propagate.
        string? file = Log.FilePath;
        long? logBytes = null;
        // A file deleted between the Exists check and the Length read raises an IOException, which
        // is also absorbed here.
        try { if (file is not null && File.Exists(file)) logBytes = new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        w.WriteStartObject("disk");
        w.WriteString("configPath", ctx.ConfigPath);
        w.WriteString("strategyPath", ctx.Config.Run.StrategyPath);
        w.WriteString("dataPath", ctx.Config.Run.DataPath);
        w.WriteString("knowledgePath", ctx.Config.Run.KnowledgePath);
        w.WriteString("reportsPath", ctx.Config.Run.ReportsPath);
        // When no log file path is set, the configured log directory is reported in its place.
        w.WriteString("logFile", file ?? ctx.Config.Logging.ResolveDirectory());
        // Nullable probe figures are passed on as they are, with zero decimals.
        Json.Num(w, "freeBytes", disk.FreeBytes, 0);
        Json.Num(w, "totalBytes", disk.TotalBytes, 0);
        w.WriteBoolean("writable", disk.Writable);
        // The probe time uses the culture-independent round-trip format.
        w.WriteString("checkedUtc", disk.CheckedUtc.ToString("O", CultureInfo.InvariantCulture));
        Json.Num(w, "logBytes", logBytes, 0);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes fixed identity and licence strings together with the version, build date and commit
    /// from Build. The informational version is not included here.
    /// </summary>
    private static void About(Utf8JsonWriter w)
    {
        (string version, _, string commit, string buildDate) = Build();
        w.WriteStartObject("about");
        w.WriteString("name", "Selvedex");
        w.WriteString("author", "Mario Rossi");
        w.WriteString("version", version);
        w.WriteString("buildDate", buildDate);
        w.WriteString("commit", commit);
        w.WriteString("license", "uso privato dell'autore; nessuna licenza di ridistribuzione");
        w.WriteString("docs", "docs/ nel repository Gitea (README, RUNBOOK, API)");
        w.WriteEndObject();
    }

    /// <summary>
    /// Reads build details from the assembly that contains WebHost. It is called once by the
    /// process section and once by the about section for each snapshot.
    /// </summary>
    public static (string Version, string Informational, string Commit, string BuildDate) Build()
    {
        Assembly assembly = typeof(WebHost).Assembly;
        string version = assembly.GetName().Version?.ToString(3) ?? "?";
        // Falls back to the short version when there is no informational attribute.
        string info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? version;
        // Commit and build date come from metadata attributes matched by exact key. The first
        // match wins, and a placeholder is used when a key is absent.
        string commit = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                            .FirstOrDefault(a => a.Key == "Commit")?.Value ?? "n/d";
        string buildDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                               .FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "n/d";
        return (version, info, commit, buildDate);
    }
}
