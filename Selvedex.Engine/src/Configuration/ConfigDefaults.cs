/*
 * The factory configuration: the same selvedex.json text whose descriptions the settings writer
 * splices back (SettingsService.Factory). ApplyTo reads it into a configuration through the
 * loader's own section readers, Parse gives a fresh configuration holding only factory values,
 * and Restore rewrites the file with it after keeping the previous one as a timestamped backup.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Settings;

namespace Selvedex.Engine.Configuration;

/// <summary>I valori di fabbrica di <c>selvedex.json</c>.</summary>
public static class ConfigDefaults
{
    /// <summary>Il testo di fabbrica di <c>selvedex.json</c>.</summary>
    public static string Json => SettingsService.Factory;

    /// <summary>Scrive i valori di fabbrica nella configurazione data, sezione per sezione.</summary>
    public static void ApplyTo(BotConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        using var doc = JsonDocument.Parse(Json);
        // The factory text carries no environment key, so the parse state stays empty and needs
        // no merge afterwards.
        ConfigLoader.ApplyJson(config, doc.RootElement, [], new ConfigLoader.ParseState());
    }

    /// <summary>Una configurazione nuova con i soli valori di fabbrica, già validata.</summary>
    public static BotConfig Parse()
    {
        var config = new BotConfig();
        ApplyTo(config);
        return config.Validate();
    }

    /// <summary>
    /// Riscrive <paramref name="configPath"/> con i valori di fabbrica. Il file precedente resta
    /// accanto come <c>selvedex.json.yyyyMMdd-HHmmss.bak</c>; torna il suo percorso, o null se
    /// non c'era nessun file.
    /// </summary>
    public static string? Restore(string configPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        string? backup = null;
        if (File.Exists(configPath))
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            backup = configPath + "." + stamp + ".bak";
            File.Copy(configPath, backup, overwrite: true);
        }
        AtomicFile.Write(configPath, Json);
        return backup;
    }
}
