using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvedex.Bot.Configuration;

/// <summary>
/// Scrittura puntuale della configurazione: cambia i campi indicati lasciando le altre chiavi
/// e il loro ordine com'erano. Commenti e trailing commas del file non vengono conservati.
/// </summary>
/// <remarks>
/// <para>
/// Perché non serializzare con <see cref="JsonSerializer"/>: il file porta qualche chiave che
/// un oggetto .NET non conosce, e riserializzarlo con opzioni standard le perderebbe insieme
/// all'ordine in cui l'utente si è organizzato le chiavi. Qui si modifica il <c>JsonNode</c>
/// in memoria e lo si rimette al suo posto: il resto resta com'era.
/// </para>
/// <para>
/// Scrittura atomica via file di appoggio: un accesso al file mentre l'aggiornamento gira non
/// deve mai leggere a metà.
/// </para>
/// </remarks>
public static class ConfigWriter
{
    private static readonly JsonWriterOptions WriteOptions = new() { Indented = true };
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static void SetLogDirectory(string configPath, string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Apply(configPath, new Dictionary<string, JsonNode?> { ["logging.directory"] = directory });
    }

    /// <summary>Chiave con punto per percorso: <c>"logging.directory"</c>, <c>"symbols[0].Enabled"</c>.</summary>
    public static void Apply(string configPath, IReadOnlyDictionary<string, JsonNode?> changes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        ArgumentNullException.ThrowIfNull(changes);
        if (changes.Count == 0)
            return;

        // Every change is applied to one in-memory tree and written once, so a path that throws
        // leaves the file untouched. Each value goes in as a copy, so the same changes can be
        // applied again (the settings page checks them on a copy of the file first).
        Update(configPath, root =>
        {
            foreach (var (path, value) in changes)
                SetPath(root, path, value?.DeepClone());
        });
    }

    private static void SetPath(JsonObject root, string path, JsonNode? value)
    {
        // Empty segments are dropped, so "logging..directory" is the same as "logging.directory"
        // and "." alone counts as an empty path.
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            throw new ArgumentException("Percorso vuoto.", nameof(path));

        JsonNode? current = root;
        for (var i = 0; i < segments.Length - 1; i++)
            current = Descend(current, segments[i], path);

        var (name, index) = Parse(segments[^1]);
        if (index is { } idx)
        {
            var array = Array(current, name, path);
            // Only existing elements can be replaced; an index equal to the count does not append.
            if (idx >= array.Count)
                throw new InvalidOperationException($"'{path}': l'elemento {idx} non esiste in '{name}'.");
            array[idx] = value;
            return;
        }

        if (current is not JsonObject obj)
            throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
        obj[name] = value;
    }

    /// <summary>Scende di un livello, creando l'oggetto intermedio se manca.</summary>
    private static JsonNode Descend(JsonNode? current, string segment, string path)
    {
        var (name, index) = Parse(segment);
        if (index is { } idx)
        {
            var array = Array(current, name, path);
            if (idx >= array.Count)
                throw new InvalidOperationException($"'{path}': l'elemento {idx} non esiste in '{name}'.");
            return array[idx] ?? throw new InvalidOperationException($"'{path}': '{name}[{idx}]' è null.");
        }

        if (current is not JsonObject obj)
            throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
        // A missing intermediate key, or one holding a non-object value, is replaced with a new
        // empty object, discarding whatever was there.
        if (obj[name] is not JsonObject child)
        {
            child = new JsonObject();
            obj[name] = child;
        }
        return child;
    }

    private static JsonArray Array(JsonNode? current, string name, string path)
    {
        if (current is not JsonObject obj)
            throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
        return obj[name] as JsonArray ?? throw new InvalidOperationException($"'{path}': '{name}' non è un array.");
    }

    /// <summary><c>"symbols[0]"</c> → (<c>"symbols"</c>, 0); <c>"logging"</c> → (<c>"logging"</c>, null).</summary>
    private static (string Name, int? Index) Parse(string segment)
    {
        var open = segment.IndexOf('[', StringComparison.Ordinal);
        if (open < 0)
            return (segment, null);
        // "symbols[0]" passes; "symbols[x]", "symbols[-1]" or "a[0]b" throw. An index is allowed
        // only at the end of a segment.
        if (!segment.EndsWith(']') || !int.TryParse(segment.AsSpan(open + 1, segment.Length - open - 2), out var index) || index < 0)
            throw new ArgumentException($"Indice non valido in '{segment}'.");
        return (segment[..open], index);
    }

    private static void Update(string path, Action<JsonObject> edit)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"Configurazione non trovata: {path}", path);

        var text = File.ReadAllText(path);
        if (JsonNode.Parse(text, documentOptions: ReadOptions) is not JsonObject root)
            throw new InvalidOperationException($"{path} non contiene un oggetto JSON.");

        edit(root);

        // Writing to a side file and then moving it over the original means a reader sees either
        // the old or the new complete file; a crash before the move leaves only the ".tmp" file
        // behind.
        var tmp = path + ".tmp";
        using (var stream = File.Create(tmp))
        using (var writer = new Utf8JsonWriter(stream, WriteOptions))
            root.WriteTo(writer);
        File.Move(tmp, path, overwrite: true);
    }
}
