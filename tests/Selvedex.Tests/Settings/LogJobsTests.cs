using System.Net;
using System.Text;
using System.Text.Json;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;

namespace Selvedex.Tests.Settings;

/// <summary>
/// The log page's jobs: /api/log with its level, search, limit and cursor, and the log file
/// rotated as the logging settings say once they are saved.
/// </summary>
public class LogJobsTests
{
    private static List<JsonElement> Rows(JsonElement log) => log.GetProperty("rows").EnumerateArray().ToList();

    [Fact]
    public async Task Log_reads_by_level_search_limit_after_and_the_file_rotates_by_the_settings()
    {
        using var folders = new ServerFolders();
        File.WriteAllText(folders.ConfigPath, """{"logging":{"maxFileSizeMb":0,"maxFiles":5}}""");
        // A log left by earlier runs: the current file already past 1 MB, two rotated files.
        string logs = Path.Combine(folders.DataDir, "logs");
        Directory.CreateDirectory(logs);
        var big = new StringBuilder(Log.Header).Append('\n');
        while (big.Length < 1_100_000) big.Append("2026-01-01T00:00:00Z;info;Vecchio;;;riga di un'esecuzione precedente;;\n");
        File.WriteAllText(Path.Combine(logs, "selvedex.log"), big.ToString());
        File.WriteAllText(Path.Combine(logs, "selvedex.1.log"), Log.Header + "\nprimo ruotato\n");
        File.WriteAllText(Path.Combine(logs, "selvedex.2.log"), Log.Header + "\nsecondo ruotato\n");

        using var server = await folders.StartAsync("--no-autostart --port {port}");
        Assert.True(await server.SaysAsync("motore non avviato"), server.Output);
        // A warning in the log: the emergency reset of the (empty) secret store writes one.
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync("/api/settings/secrets/reset")).Status);
        JsonElement all = default;
        for (int i = 0; i < 50; i++, await Task.Delay(100))
        {
            all = await server.GetJsonAsync("/api/log");
            if (Rows(all).Any(r => r.GetProperty("level").GetString() == "warn")) break;
        }
        Assert.Equal(Path.Combine(logs, "selvedex.log"), all.GetProperty("file").GetString());
        var rows = Rows(all);
        Assert.Contains(rows, r => r.GetProperty("level").GetString() == "info");
        Assert.Contains(rows, r => r.GetProperty("level").GetString() == "warn");
        long lastSeq = all.GetProperty("lastSeq").GetInt64();
        Assert.Equal(lastSeq, rows[^1].GetProperty("seq").GetInt64());

        // level = minimum level; q = words in the message; limit = newest N; after = only later lines.
        var warn = Rows(await server.GetJsonAsync("/api/log?level=warn"));
        Assert.NotEmpty(warn);
        Assert.All(warn, r => Assert.Contains(r.GetProperty("level").GetString(), new[] { "warn", "error" }));
        var found = Rows(await server.GetJsonAsync("/api/log?q=DEPOSITO%20DEI%20SEGRETI"));
        Assert.NotEmpty(found);
        Assert.All(found, r => Assert.Contains("deposito dei segreti", r.GetProperty("message").GetString()));
        var two = (await server.GetJsonAsync("/api/log?limit=2"));
        var seqs = Rows(two).Select(r => r.GetProperty("seq").GetInt64()).ToList();
        Assert.Equal([two.GetProperty("lastSeq").GetInt64() - 1, two.GetProperty("lastSeq").GetInt64()], seqs);
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync("/api/settings", """{"ui.theme":"light"}""")).Status);
        var newer = Rows(await server.GetJsonAsync($"/api/log?after={lastSeq}"));
        Assert.All(newer, r => Assert.True(r.GetProperty("seq").GetInt64() > lastSeq));
        Assert.Contains(newer, r => r.GetProperty("message").GetString()!.Contains("ui.theme"));
        Assert.DoesNotContain(newer, r => r.GetProperty("message").GetString()!.Contains("deposito dei segreti"));

        // Rotation is off (0 MB): the old file keeps growing. Saved at 1 MB and 2 files, the next
        // write rotates it: the current one becomes .1, .1 becomes .2, the old .2 goes.
        Assert.False(File.Exists(Path.Combine(logs, "selvedex.3.log")));
        Assert.Contains("secondo ruotato", File.ReadAllText(Path.Combine(logs, "selvedex.2.log")));
        var (status, saved) = await server.PostAsync("/api/settings", """{"logging.maxFileSizeMb":"1","logging.maxFiles":"2"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.All(saved.GetProperty("results").EnumerateArray(), r => Assert.Equal("immediate", r.GetProperty("applied").GetString()));
        string rotated = Path.Combine(logs, "selvedex.1.log");
        for (int i = 0; i < 40 && new FileInfo(rotated).Length < 1_000_000; i++)
        {
            await Task.Delay(300);
            await server.PostAsync("/api/settings", $$"""{"ui.theme":"{{(i % 2 == 0 ? "dark" : "light")}}"}""");
        }
        Assert.True(new FileInfo(rotated).Length >= 1_000_000, server.Output);
        Assert.Contains("primo ruotato", File.ReadAllText(Path.Combine(logs, "selvedex.2.log")));
        Assert.False(File.Exists(Path.Combine(logs, "selvedex.3.log")));
        // The program writes the header into the new file just after moving the old one.
        string current = Path.Combine(logs, "selvedex.log");
        for (int i = 0; i < 50 && !(File.Exists(current) && new FileInfo(current).Length >= Log.Header.Length); i++) await Task.Delay(100);
        Assert.StartsWith(Log.Header, File.ReadAllText(current));
        Assert.True(new FileInfo(current).Length < 100_000);
    }

    [Fact]
    public async Task An_info_line_followed_by_silence_reaches_the_file_within_a_second()
    {
        string dir = Directory.CreateTempSubdirectory("selvedex-log-").FullName;
        try
        {
            Log.Initialize(new LoggingOptions { Directory = dir });
            Log.Info("riga prima del silenzio");
            await Task.Delay(1000);
            using var file = new FileStream(Log.FilePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Assert.Contains("riga prima del silenzio", new StreamReader(file).ReadToEnd());
        }
        finally
        {
            // The log of this test process goes back to no file and no console.
            Log.Initialize(new LoggingOptions { File = "" });
            Directory.Delete(dir, true);
        }
    }
}
