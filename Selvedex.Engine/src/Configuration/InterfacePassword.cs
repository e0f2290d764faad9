/*
 * reads the web interface password through a caller-supplied environment lookup, preferring the
 * canonical variable and falling back to the legacy alias; the result carries the value, the name
 * of the variable it came from (or the none marker) and any warnings to show the operator.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvedex.Engine.Configuration;

/// <summary>
///     password dell'interfaccia web, letta solo dall'ambiente. da v5.1 la variabile canonica è
///     `SELVEDEX_PASSWORD`; `SELVEDEX_WEB_TOKEN` resta come alias deprecato della 5.0, usato solo
///     se il canonico manca.
/// </summary>
public sealed record InterfacePassword(string Value, string Source, IReadOnlyList<string> Warnings)
{
    /// <summary>nome canonico da v5.1.</summary>
    public const string Variable = "SELVEDEX_PASSWORD";

    /// <summary>nome della 5.0: a questo si ricade solo se il canonico manca.</summary>
    public const string LegacyVariable = "SELVEDEX_WEB_TOKEN";

    /// <summary>Source quando la password non è impostata.</summary>
    public const string NoSource = "none";

    /// <summary>irrisolta, con la stessa forma di una risolta.</summary>
    public static readonly InterfacePassword None = new(string.Empty, NoSource, Array.Empty<string>());

    /// <summary>vero se la password è impostata.</summary>
    public bool IsSet => Value.Length > 0;

    /// <summary>
    ///     il canonico vince; se ci sono entrambe le variabili, l'alias viene segnalato tra i
    ///     Warnings, distinguendo il caso in cui i due valori sono diversi.
    /// </summary>
    public static InterfacePassword Resolve(Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        // both values are trimmed and null becomes empty, so a variable holding only blanks counts
        // as unset; e.g. "  abc " yields "abc".
        var set = environment(Variable)?.Trim() ?? string.Empty;
        var legacy = environment(LegacyVariable)?.Trim() ?? string.Empty;

        if (set.Length > 0)
        {
            var warnings = new List<string>();
            // the alias is reported whenever it is non-empty, even if it matches; the wording only
            // tells the operator whether its value was ignored or just redundant.
            if (legacy.Length > 0)
                warnings.Add(legacy == set
                    ? $"{LegacyVariable} è il nome della 5.0 della password: vale {Variable}, puoi togliere {LegacyVariable} dal container"
                    : $"{LegacyVariable} è diversa da {Variable}: vale {Variable}; togli {LegacyVariable} dal container");
            return new InterfacePassword(set, Variable, warnings);
        }

        // with only the alias set its value is used as is; with neither set the shared None
        // instance comes back, whose IsSet is false.
        return legacy.Length > 0
            ? new InterfacePassword(legacy, LegacyVariable, new[] { $"{LegacyVariable} è deprecata: rinominala {Variable} nel container (stesso valore, così i segreti cifrati restano leggibili)" })
            : None;
    }
}
