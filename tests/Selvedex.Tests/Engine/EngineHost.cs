using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Settings;

namespace Selvedex.Tests.Engine;

/// <summary>The engine tests share static state (AppPaths, the log sink): they run one at a time.</summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public sealed class EngineCollection;

/// <summary>
/// The server's wiring (002 Program.cs) over temporary folders: configuration, secret store, notifier hub,
/// context feed, supervisor with the engine factory, settings runtime. A second host over the same root
/// is a restart of the process.
/// </summary>
internal sealed class EngineHost : IAsyncDisposable
{
    public const string Password = "password-di-prova";

    private EngineHost(string root) => Root = root;

    public string Root { get; }
    public string ConfigDir => Path.Combine(Root, "config");
    public string DataDir => Path.Combine(Root, "data");
    public BotConfig Config { get; private set; } = null!;
    public string ConfigPath { get; private set; } = string.Empty;
    public SecretStore Secrets { get; private set; } = null!;
    public BotSupervisor Supervisor { get; private set; } = null!;
    public SettingsRuntime Settings { get; private set; } = null!;
    /// <summary>Every log line of this host, for the failure messages.</summary>
    public ConcurrentQueue<string> Lines { get; } = new();

    private NotifierHub _hub = null!;
    private FeedContextProvider _context = null!;
    private bool _stopped;

    /// <summary>Builds the host; <paramref name="config"/> is written into the configuration file before it is read.</summary>
    public static EngineHost Create(string? root = null, IReadOnlyDictionary<string, JsonNode>? config = null)
    {
        var host = new EngineHost(root ?? Path.Combine(Path.GetTempPath(), "selvedex-test-" + Guid.NewGuid().ToString("N")[..8]));
        AppPaths.UseFolders(host.ConfigDir, host.DataDir);
        AppPaths.Load();
        if (config is not null) ConfigWriter.Apply(AppPaths.ConfigPath, new Dictionary<string, JsonNode>(config), []);
        var c = AppPaths.Load();
        host.Config = c;
        host.ConfigPath = AppPaths.ConfigPath;
        host.Secrets = new SecretStore(host.ConfigDir, Password, SecretStore.MinIterations);
        host._hub = new NotifierHub(c.Notifications.Telegram, () => host.Secrets.TelegramToken);
        var versions = new SectionVersions();
        host._context = new FeedContextProvider(c.Run.DataPath, c.Etoro.UserAgent, c.Run.FeedsBaseUrl);
        host.Supervisor = new BotSupervisor(c,
            (cfg, confirmed) => new BasketEngine(cfg, host.Secrets.Etoro(!cfg.Run.Mode.IsLive()), confirmed,
                host._context, host._hub, versions) { OrphanPolicy = OrphanPolicy.Close },
            host._hub, versions);
        host.Settings = new SettingsRuntime(c, host.ConfigPath, host.Secrets, host.Supervisor, new SettingsHooks());
        host.Supervisor.EventLogged += e => host.Lines.Enqueue($"{e.Time} {e.Level} {e.Message}");
        host.Supervisor.AttachLogSink();
        return host;
    }

    /// <summary>A host whose engine trades on the stand-in, polling every 2 s, with demo keys in the secret store.</summary>
    public static EngineHost OverStub(EtoroStubProcess stub, string? root = null)
    {
        var host = Create(root, new Dictionary<string, JsonNode>
        {
            ["etoro.baseUrl"] = stub.BaseUrl,
            ["run.pollSeconds"] = 2,
            ["run.feedsBaseUrl"] = "http://127.0.0.1:9",
        });
        host.Secrets.SaveEtoro(true, new EtoroKeys("chiave-api", "chiave-utente", DateTime.UtcNow));
        return host;
    }

    /// <summary>The log of this host, for an assertion message.</summary>
    public string Log => string.Join(Environment.NewLine, Lines.TakeLast(60));

    /// <summary>Polls <paramref name="probe"/> until it holds or the time is up.</summary>
    public async Task<bool> WaitAsync(Func<bool> probe, TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < end)
        {
            if (probe()) return true;
            await Task.Delay(200);
        }
        return probe();
    }

    /// <summary>Stops the engine as the server's shutdown does; the folders stay for a next host.</summary>
    public async ValueTask StopAsync()
    {
        if (_stopped) return;
        _stopped = true;
        await Supervisor.ShutdownAsync();
        Supervisor.DetachLogSink();
        await Supervisor.DisposeAsync();
        await _hub.DisposeAsync();
        _context.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
