/*
 * One editable setting: its path, label, the value stored now (Initial) and the value being
 * edited (Value), its kind, bounds or choices, scope and tooltip. Setting Value normalises the
 * text to the same form Format gives Initial and validates it at once, so Error, IsDirty and
 * ToJson always describe the current edit. Paths with the "strategy:" prefix belong to the
 * strategy file; FilePath is the path inside the file the field is written to.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Selvedex.Engine.Settings;

/// <summary>Un campo della pagina Impostazioni con il suo valore, i limiti e il testo d'aiuto.</summary>
public sealed class SettingField
{
    /// <summary>Prefisso dei percorsi del file di strategia.</summary>
    private const string StrategyPrefix = "strategy:";

    private string? _value;

    /// <summary>Percorso del campo, es. <c>run.pollSeconds</c> o <c>strategy:baskets[0].enabled</c>.</summary>
    public string Path { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    /// <summary>Il valore salvato, nella forma di <see cref="Format(double)"/> e simili.</summary>
    public string Initial { get; init; } = string.Empty;

    /// <summary>
    /// Il valore in modifica: parte da <see cref="Initial"/>. Assegnarlo lo normalizza e lo
    /// convalida subito (<see cref="Error"/>).
    /// </summary>
    public string Value
    {
        get => _value ?? Initial;
        set
        {
            _value = Normalize(value ?? string.Empty);
            Validate();
        }
    }

    public SettingKind Kind { get; init; } = SettingKind.Text;

    /// <summary>Quando vale il cambio; di fabbrica subito.</summary>
    public SettingScope Scope { get; init; } = SettingScope.Immediate;

    /// <summary>Il file del campo, dedotto dal percorso.</summary>
    public SettingTarget Target =>
        Path.StartsWith(StrategyPrefix, StringComparison.OrdinalIgnoreCase) ? SettingTarget.Strategy : SettingTarget.Config;

    /// <summary>Il percorso dentro il file del campo: senza il prefisso della strategia.</summary>
    public string FilePath => Target == SettingTarget.Strategy ? Path[StrategyPrefix.Length..] : Path;

    public string Tooltip { get; init; } = string.Empty;

    /// <summary>Unità mostrata dopo il valore.</summary>
    public string Suffix { get; init; } = string.Empty;

    /// <summary>Limite inferiore dei campi numerici; infinito = nessuno.</summary>
    public double Minimum { get; init; } = double.NegativeInfinity;

    /// <summary>Limite superiore dei campi numerici; infinito = nessuno.</summary>
    public double Maximum { get; init; } = double.PositiveInfinity;

    /// <summary>Le scelte di un campo <see cref="SettingKind.Choice"/>.</summary>
    public IReadOnlyList<string> Choices { get; init; } = [];

    /// <summary>Le opzioni che la pagina mostra.</summary>
    public IReadOnlyList<string> Options => Choices;

    /// <summary>Il vuoto è ammesso: per i numeri vuol dire «valore del preset» e toglie la chiave dal file.</summary>
    public bool AllowEmpty { get; init; }

    public bool IsReadOnly { get; init; }

    public string? ReadOnlyReason { get; init; }

    /// <summary>Perché il valore corrente non è accettabile; null se lo è.</summary>
    public string? Error { get; private set; }

    public bool HasError => Error is not null;

    /// <summary>Il valore in modifica differisce da quello salvato.</summary>
    public bool IsDirty => !string.Equals(Value, Initial, StringComparison.Ordinal);

    /// <summary>Un numero svuotato: la chiave va tolta dal file.</summary>
    public bool IsDeletion => AllowEmpty && Value.Length == 0 && Kind is SettingKind.Integer or SettingKind.Number;

    public string KindName => Kind.ToString().ToLowerInvariant();

    public string ScopeName => Scope.ToString().ToLowerInvariant();

    /// <summary>Il testo d'aiuto, con il motivo per cui il campo non si modifica.</summary>
    public string FullTooltip => IsReadOnly && !string.IsNullOrEmpty(ReadOnlyReason)
        ? $"{Tooltip} Non modificabile: {ReadOnlyReason}."
        : Tooltip;

    public static string Format(bool value) => value ? "true" : "false";

    public static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Format(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Convalida il valore corrente; il motivo del rifiuto resta in <see cref="Error"/>.</summary>
    public bool Validate()
    {
        Error = Check(Value);
        return Error is null;
    }

    /// <summary>Il valore corrente come nodo JSON del tipo del campo.</summary>
    public JsonNode ToJson() => Kind switch
    {
        SettingKind.Boolean => JsonValue.Create(Value == "true"),
        SettingKind.Integer => JsonValue.Create(long.Parse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture)),
        SettingKind.Number => JsonValue.Create(double.Parse(Value, NumberStyles.Float, CultureInfo.InvariantCulture)),
        SettingKind.List => new JsonArray(Items(Value).Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()),
        _ => JsonValue.Create(Value)!,
    };

    /// <summary>Il testo nella forma in cui <see cref="Format(double)"/> e simili scrivono <see cref="Initial"/>.</summary>
    private string Normalize(string text)
    {
        var t = text.Trim();
        switch (Kind)
        {
            case SettingKind.Boolean:
                var b = t.ToLowerInvariant();
                if (b is "true" or "1" or "on" or "yes" or "sì" or "si") return Format(true);
                if (b is "false" or "0" or "off" or "no") return Format(false);
                return t;
            case SettingKind.Integer:
                return long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                    ? l.ToString(CultureInfo.InvariantCulture) : t;
            case SettingKind.Number:
                return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
                    ? Format(d) : t;
            case SettingKind.Choice:
                return Choices.FirstOrDefault(c => c.Equals(t, StringComparison.OrdinalIgnoreCase)) ?? t;
            case SettingKind.List:
                return string.Join(",", Items(t));
            default:
                return t;
        }
    }

    private string? Check(string value)
    {
        if (IsReadOnly) return null;
        if (value.Length == 0) return AllowEmpty ? null : "serve un valore";
        switch (Kind)
        {
            case SettingKind.Boolean:
                return value is "true" or "false" ? null : "deve essere vero o falso";
            case SettingKind.Integer:
                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                    return "deve essere un numero intero";
                return InRange(l);
            case SettingKind.Number:
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d))
                    return "deve essere un numero (con il punto come separatore decimale)";
                return InRange(d);
            case SettingKind.Choice:
                return Choices.Contains(value, StringComparer.Ordinal)
                    ? null : "valori ammessi: " + string.Join(", ", Choices);
            default:
                return null;
        }
    }

    private string? InRange(double v) =>
        v < Minimum || v > Maximum
            ? $"deve essere fra {Bound(Minimum)} e {Bound(Maximum)}"
            : null;

    private static string Bound(double v) => double.IsFinite(v) ? Format(v) : v > 0 ? "∞" : "−∞";

    private static IEnumerable<string> Items(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
