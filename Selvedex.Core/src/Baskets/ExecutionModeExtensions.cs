/*
 * Maps execution modes to labels and account words, and parses mode names, including legacy ones.
 * It also reconciles a configured mode with the account environment, so live trading needs both of
 * them to say live.
 */
namespace Selvedex.Core.Baskets;

public static class ExecutionModeExtensions
{
    public static bool IsLive(this ExecutionMode m) => m == ExecutionMode.Live;

    public static bool IsDemo(this ExecutionMode m) => m == ExecutionMode.Demo;

    /// <summary>Vero per i modi <c>Demo</c> e <c>Live</c>.</summary>
    public static bool UsesVenue(this ExecutionMode m) => m is ExecutionMode.Demo or ExecutionMode.Live;

    /// <summary>Etichetta stampata a fianco delle cifre: DEMO, LIVE o BACKTEST.</summary>
    public static string Badge(this ExecutionMode m) => m switch
    {
        ExecutionMode.Demo => "DEMO",
        ExecutionMode.Live => "LIVE",
        _ => "BACKTEST",
    };

    /// <summary>Etichetta in minuscolo.</summary>
    public static string Kind(this ExecutionMode m) => m.Badge().ToLowerInvariant();

    /// <summary>Parola con cui si nomina il conto: <c>live</c> per il modo live, altrimenti <c>demo</c>.</summary>
    public static string Account(this ExecutionMode m) => m.IsLive() ? "live" : "demo";

    /// <summary>Riconosce i nomi storici (i quattro combinati e <c>paper</c>), così un vecchio manifesto si legge
    /// come <c>Demo</c> o come <c>Live</c> e non come un fallimento del caricamento.</summary>
    public static bool IsLegacyName(string? text)
    {
        // The text is normalised first, so "Demo-Approve" and "LIVE_AUTO" also match.
        string n = Normalise(text);
        return n is "demoapprove" or "demoauto" or "liveapprove" or "liveauto" or "paper";
    }

    /// <summary>Legge il nome del modo, ignorando maiuscole, trattini e underscore; accetta anche i nomi
    /// storici e <c>real</c>. Un nome non riconosciuto restituisce <c>false</c> con <c>Demo</c>.</summary>
    public static bool TryParse(string? text, out ExecutionMode mode)
    {
        // The legacy combined names map by their first word, and paper maps to Demo.
        switch (Normalise(text))
        {
            case "backtest":
                mode = ExecutionMode.Backtest;
                return true;
            case "demoauto":
            case "demo":
            case "demoapprove":
            case "paper":
                mode = ExecutionMode.Demo;
                return true;
            case "liveauto":
            case "live":
            case "real":
            case "liveapprove":
                mode = ExecutionMode.Live;
                return true;
            default:
                // An unknown name still yields Demo, the non-live mode, for callers that ignore
                // the return value.
                mode = ExecutionMode.Demo;
                return false;
        }
    }

    /// <summary>Unisce il modo con l'ambiente del conto: resta live solo se il modo è live e l'ambiente è
    /// <c>real</c>; in ogni altro caso demo. <paramref name="disagree"/> segnala se le due fonti divergono.</summary>
    public static ExecutionMode Merge(ExecutionMode mode, string? environment, out bool disagree)
    {
        // A null environment counts as demo; "real" matches after trimming, ignoring case.
        bool real = (environment ?? "demo").Trim().Equals("real", StringComparison.OrdinalIgnoreCase);
        // Live with a demo environment disagrees, and so does a non-live mode with real.
        disagree = mode.IsLive() != real;
        // Every non-live mode, Backtest included, comes back as Demo.
        return mode.IsLive() && real ? ExecutionMode.Live : ExecutionMode.Demo;
    }

    /// <summary>
    /// Null becomes empty, and " Live_Auto " becomes "liveauto".
    /// </summary>
    private static string Normalise(string? text)
        => (text ?? string.Empty).Trim().Replace("-", string.Empty, StringComparison.Ordinal)
                                           .Replace("_", string.Empty, StringComparison.Ordinal)
                                           .ToLowerInvariant();
}
