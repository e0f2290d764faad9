using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvedex.Engine.Configuration;

/// <summary>
/// Writes configuration values back to the JSON file, addressing each one by a dotted path
/// (with optional array indices) and editing only the node that path names.
/// </summary>
/// <remarks>
/// Reading is lenient: comments are skipped and trailing commas are allowed. A file that does
/// not exist or does not contain a JSON object is refused, not repaired.
/// </remarks>
public static class ConfigWriter
{
    private static readonly JsonWriterOptions WriteOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static Dictionary<string, JsonNode> DocumentationUpdates(string path, string factoryJson)
    {
        var updates = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path))
                return updates;
            if (JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) is not JsonObject file)
                return updates;
            if (JsonNode.Parse(factoryJson, documentOptions: ReadOptions) is not JsonObject factory)
                return updates;

            Walk(file, factory, string.Empty, depth: 0);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) { }

        return updates;

        void Walk(JsonObject current, JsonObject expected, string prefix, int depth)
        {
            foreach (var (key, factoryValue) in expected)
            {
                if (!current.TryGetPropertyValue(key, out var fileValue))
                    continue;

                if (key.StartsWith('_')
                    && factoryValue is JsonValue factoryLiteral && factoryLiteral.TryGetValue<string>(out var documented)
                    && fileValue is JsonValue fileLiteral && fileLiteral.TryGetValue<string>(out var existing)
                    && !string.Equals(documented, existing, StringComparison.Ordinal))
                {
                    updates[prefix + key] = JsonValue.Create(documented)!;
                    continue;
                }

                if (depth < 2 && factoryValue is JsonObject factoryObject && fileValue is JsonObject fileObject)
                    Walk(fileObject, factoryObject, prefix + key + ".", depth + 1);
            }
        }
    }

    public static bool Contains(string configPath, string path)
    {
        if (!File.Exists(configPath))
            return false;
        try
        {
            JsonNode? node = JsonNode.Parse(File.ReadAllText(configPath), documentOptions: ReadOptions);
            foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var (name, index) = Parse(segment);
                node = node is JsonObject o && o.TryGetPropertyValue(name, out var child) ? child : null;
                if (index is not null)
                    node = node is JsonArray a && index < a.Count ? a[index.Value] : null;
                if (node is null)
                    return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is JsonException or IOException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies <paramref name="changes"/> and <paramref name="deletions"/> to the file at
    /// <paramref name="configPath"/>. Each value is deep-cloned before it is placed, so the
    /// caller keeps owning its node.
    /// </summary>
    public static void Apply(
        string configPath,
        IReadOnlyDictionary<string, JsonNode> changes,
        IReadOnlyCollection<string>? deletions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        ArgumentNullException.ThrowIfNull(changes);
        if (changes.Count == 0 && (deletions is null || deletions.Count == 0))
            return;

        Update(configPath, root =>
        {
            foreach (var (path, value) in changes)
                SetPath(root, path, value);
            foreach (var path in deletions ?? [])
                DeletePath(root, path);
        });
    }

    private static void SetPath(JsonObject root, string path, JsonNode? value)
    {
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            throw new ArgumentException("Percorso vuoto.", nameof(path));
        value = value?.DeepClone();

        JsonNode current = root;
        for (int i = 0; i < segments.Length - 1; i++)
            current = Descend(current, segments[i], path, create: true)!;

        var (name, index) = Parse(segments[^1]);
        if (index is null)
        {
            if (current is not JsonObject o)
                throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
            // An absent key is created, not refused.
            o[name] = value;
        }
        else
        {
            var array = Array(current, name, path);
            if (index.Value >= array.Count)
                throw new InvalidOperationException($"'{path}': l'elemento {index} non esiste in '{name}'.");
            array[index.Value] = value;
        }
    }

    // The same walk SetPath makes, then remove. A missing parent is not an error: an entry that
    // was never written has nothing to reset.
    private static void DeletePath(JsonObject root, string path)
    {
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return;

        JsonNode? current = root;
        for (int i = 0; i < segments.Length - 1 && current is not null; i++)
            current = Descend(current, segments[i], path, create: false);

        var (name, index) = Parse(segments[^1]);
        if (index is null && current is JsonObject o)
            o.Remove(name);
    }

    private static JsonNode? Descend(JsonNode current, string segment, string path, bool create)
    {
        var (name, index) = Parse(segment);
        if (index is not null)
        {
            if (!create && (current is not JsonObject o || o[name] is not JsonArray))
                return null;
            var array = Array(current, name, path);
            if (index.Value >= array.Count)
            {
                if (!create)
                    return null;
                throw new InvalidOperationException($"'{path}': l'elemento {index} non esiste in '{name}'.");
            }
            return array[index.Value] ?? throw new InvalidOperationException($"'{path}': '{name}[{index}]' è null.");
        }

        if (current is not JsonObject parent)
        {
            if (!create)
                return null;
            throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
        }
        if (parent[name] is not JsonObject child)
        {
            if (!create)
                return null;
            child = [];
            parent[name] = child;
        }
        return child;
    }

    private static JsonArray Array(JsonNode current, string name, string path)
    {
        if (current is not JsonObject o)
            throw new InvalidOperationException($"'{path}': '{name}' non è dentro un oggetto.");
        return o[name] as JsonArray ?? throw new InvalidOperationException($"'{path}': '{name}' non è un array.");
    }

    private static (string Name, int? Index) Parse(string segment)
    {
        int bracket = segment.IndexOf('[');
        if (bracket < 0)
            return (segment, null);
        if (!segment.EndsWith(']') || !int.TryParse(segment.AsSpan(bracket + 1, segment.Length - bracket - 2), out int index) || index < 0)
            throw new ArgumentException("Indice non valido in '" + segment + "'.");
        return (segment[..bracket], index);
    }

    private static void Update(string path, Action<JsonObject> edit)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Configurazione non trovata: " + path, path);

        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) as JsonObject
                   ?? throw new InvalidOperationException(path + " non contiene un oggetto JSON.");
        edit(root);

        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = File.Create(tmp))
            using (var writer = new Utf8JsonWriter(stream, WriteOptions))
                root.WriteTo(writer);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }
}
