/*
 * Derives a synthetic cross from two six-letter pairs that share one currency, as ln A plus or
 * minus ln B. It also maps a trade on the cross to buy or sell orders on the two real legs.
 * TryDerive sets the sign and the cross symbol from the side each pair holds the shared currency
 * on, and Value, Legs and Exposure use that result.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Cross sintetico derivato dalle due gambe: X = ln(A) + s·ln(B), dove s vale
/// −1 se le gambe vanno in verso opposto (EURUSD/GBPUSD → EURGBP) e +1 se
/// vanno nello stesso (EURUSD/USDCHF → EURCHF). Nel primo caso la
/// correlazione attesa tra le gambe è positiva, nel secondo negativa; la
/// direzione delle gambe per entrare sull'X ne deriva.
/// </summary>
public sealed record SyntheticCross(string A, string B, string Common, string Symbol,
                                    int SignB, bool SameDirectionLegs, double ExpectedCorrelationSign)
{
    /// <summary>
    /// With EURUSD at 1.10, GBPUSD at 1.25 and SignB −1, the result is ln(0.88), the log of the
    /// EURGBP rate.
    /// </summary>
    public double Value(double priceA, double priceB) => Math.Log(priceA) + SignB * Math.Log(priceB);

    /// <summary>Gambe reali: true = acquisto, false = vendita.</summary>
    public (bool BuyA, bool BuyB) Legs(bool buyCross) => (buyCross, SignB > 0 ? buyCross : !buyCross);

    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"{A}/{B}: comune {Common}, X = ln {A} {(SignB > 0 ? "+" : "−")} ln {B} = ln {Symbol}, " +
        $"correlazione attesa {(ExpectedCorrelationSign > 0 ? "positiva" : "negativa")}, " +
        $"gambe {(SameDirectionLegs ? "nello stesso verso" : "in verso opposto")}");

    /// <summary>Riconosce un cross sintetico da due coppie reali di sei lettere con una valuta in comune.</summary>
    public static bool TryDerive(string a, string b, out SyntheticCross? cross)
    {
        cross = null;
        // Letter case is ignored, and anything not exactly six characters long is refused.
        if (a is null || b is null || a.Length != 6 || b.Length != 6) return false;
        a = a.ToUpperInvariant(); b = b.ToUpperInvariant();
        string baseA = a[..3], quoteA = a[3..], baseB = b[..3], quoteB = b[3..];
        // A shared quote or shared base gives sign −1, as in EURUSD/EURGBP giving GBPUSD. The
        // shared currency as quote of one pair and base of the other gives +1, as in USDCHF/EURUSD
        // giving EURCHF. Identical or mutually inverted pairs match no case.
        if (quoteA == quoteB && baseA != baseB)
            cross = new SyntheticCross(a, b, quoteA, baseA + baseB, -1, false, +1);
        else if (baseA == baseB && quoteA != quoteB)
            cross = new SyntheticCross(a, b, baseA, quoteB + quoteA, -1, false, +1);
        else if (quoteA == baseB && baseA != quoteB)
            cross = new SyntheticCross(a, b, quoteA, baseA + quoteB, 1, true, -1);
        else if (baseA == quoteB && quoteA != baseB)
            cross = new SyntheticCross(a, b, baseA, baseB + quoteA, 1, true, -1);
        return cross is not null;
    }

    public static SyntheticCross Derive(string a, string b) =>
        TryDerive(a, b, out SyntheticCross? c) ? c! : throw new ArgumentException($"{a}/{b} non condividono una valuta");

    /// <summary>
    /// Esposizione del cross sintetico in valute anziché come coppia: la valuta
    /// base e la valuta quotata del cross.
    /// </summary>
    public (string Base, string Quote) Exposure() => (Symbol[..3], Symbol[3..]);

    /// <summary>Le valute distinte delle due coppie, nell'ordine in cui compaiono.</summary>
    public static IReadOnlyList<string> Currencies(string a, string b)
    {
        var list = new List<string>();
        // Null counts as empty, pairs shorter than six characters are skipped, and only the first
        // six are read. EURUSD and USDCHF yield EUR, USD, CHF.
        foreach (string pair in new[] { a ?? string.Empty, b ?? string.Empty })
            if (pair.Length >= 6)
                foreach (string c in new[] { pair[..3].ToUpperInvariant(), pair[3..6].ToUpperInvariant() })
                    if (!list.Contains(c)) list.Add(c);
        return list;
    }
}
