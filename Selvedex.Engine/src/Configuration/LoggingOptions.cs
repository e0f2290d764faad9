/*
 * The logging block of selvedex.json: level, console switch, folder and file name, rotation size
 * and count, and the two line counts the interface keeps. Relative folders resolve against
 * BaseDirectory, which ConfigLoader sets to the configuration file's folder.
 */
namespace Selvedex.Engine.Configuration;

/// <summary>Dove va il log dell'applicazione, quanto dettaglio e quante righe tiene l'interfaccia.</summary>
public sealed class LoggingOptions
{
    public bool Console { get; set; }

    /// <summary>trace, debug, info, warn, error oppure none.</summary>
    public string Level { get; set; } = "info";

    /// <summary>
    /// Cartella dei log. Relativa a <see cref="BaseDirectory"/> se non è assoluta.
    /// </summary>
    public string Directory { get; set; } = "logs";

    /// <summary>Nome del file di log dentro <see cref="Directory"/>.</summary>
    public string File { get; set; } = "selvedex.log";

    /// <summary>Soglia di rotazione in MiB; 0 = nessuna rotazione.</summary>
    public int MaxFileSizeMb { get; set; } = 32;

    public int MaxFiles { get; set; } = 10;

    /// <summary>Righe della striscia di attività nella dashboard.</summary>
    public int StatusLines { get; set; } = 200;

    /// <summary>Righe tenute in memoria dalla pagina Log.</summary>
    public int BufferedLines { get; set; } = 5_000;

    /// <summary>La cartella contro cui si risolvono i percorsi relativi: quella dell'eseguibile
    /// finché <see cref="ConfigLoader.Load"/> non la imposta a quella del file di configurazione.</summary>
    public string BaseDirectory { get; set; } = AppContext.BaseDirectory;

    public string ResolveDirectory()
    {
        // An empty setting falls back to "logs" instead of the base directory itself.
        var directory = string.IsNullOrWhiteSpace(Directory) ? "logs" : Directory;
        return Path.IsPathRooted(directory) ? directory : Path.Combine(BaseDirectory, directory);
    }

    /// <summary>
    /// Null means no log file: the log then goes to the console only.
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
        // 0 is allowed: it turns rotation off.
        if (MaxFileSizeMb is < 0 or > 4096)
        {
            throw new InvalidOperationException("logging.maxFileSizeMb deve essere fra 0 e 4096.");
        }

        if (MaxFiles is < 1 or > 500)
        {
            throw new InvalidOperationException("logging.maxFiles deve essere fra 1 e 500.");
        }

        if (StatusLines is < 20 or > 2_000)
        {
            throw new InvalidOperationException("logging.statusLines deve essere fra 20 e 2000.");
        }

        if (BufferedLines is < 100 or > 200_000)
        {
            throw new InvalidOperationException("logging.bufferedLines deve essere fra 100 e 200000.");
        }

        // The status strip is a view over the buffer, so the buffer must be at least as long.
        if (BufferedLines < StatusLines)
        {
            throw new InvalidOperationException(
                "logging.bufferedLines deve essere almeno logging.statusLines: la pagina Log non può tenere meno righe della striscia di attività.");
        }
    }
}
