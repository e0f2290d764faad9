/*
 * Converts forex quantities into USD. Pip size and price digits depend on whether the symbol ends
 * in JPY, and the quote currency comes from characters four to six. Every USD figure is multiplied
 * by the QuoteToUsd factor, which is looked up through the caller's mid function. When no positive
 * mid exists for the quote currency against USD, PipValueUsd, LegPnlUsd and NotionalUsd return NaN
 * instead of throwing.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// Matematica di dimensionamento e di P&amp;L di un basket: pip per
/// simbolo, conversione della valuta di quotazione in USD
/// attraverso il mid corrente delle cross (<c>xUSD</c> o <c>USDx</c>),
/// notional per limitare la leva.
///
/// Convenzione del valore del pip in USD (perche' il notional, che la
/// leva deve scrivere, respiri con le stesse unita' del rischio): il pip
/// vale un pip di prezzo sulle unita' di base, valorizzato in USD —
/// <c>pip x unita' x quoteToUsd</c>. Per <c>EURUSD</c> resta
/// <c>0.0001 x unita' x 1</c>.
/// </summary>
public static class PipMath
{
    /// <summary>Il pip del simbolo, in punti di prezzo: 0.0001 per le
    /// coppie a 5 decimali, 0.01 per quelle con la JPY a 3.</summary>
    public static double Pip(string symbol) =>
        symbol.EndsWith("JPY", StringComparison.OrdinalIgnoreCase) ? 0.01 : 0.0001;

    /// <summary>Le cifre decimali a cui si arrotonda il prezzo del
    /// simbolo: 3 per le coppie che terminano in JPY, 5 per tutte le
    /// altre.</summary>
    public static int Digits(string symbol) =>
        symbol.EndsWith("JPY", StringComparison.OrdinalIgnoreCase) ? 3 : 5;

    /// <summary>Dalla quarta alla sesta lettera del simbolo, in maiuscolo: la
    /// valuta di quotazione (<c>USDJPY</c> -> <c>JPY</c>, <c>EURUSD</c> ->
    /// <c>USD</c>). Si ricava dai primi sei caratteri, prima di ogni punto
    /// (<c>BTCUSD.X10</c> -> <c>USD</c>).</summary>
    public static string QuoteCurrency(string symbol) =>
        symbol.Substring(3, 3).ToUpperInvariant();

    /// <summary>Valore di un pip in USD per il numero di unita' di base
    /// della gamba, considerando la conversione della valuta di
    /// quotazione. <paramref name="mid"/> legge il mid corrente di un
    /// simbolo e torna <c>null</c> se non c'e'; il risultato e' <c>NaN</c>
    /// quando la conversione non e' disponibile
    /// (<c>pip x unita' x quoteToUsd</c>).</summary>
    public static double PipValueUsd(string symbol, double units, Func<string, double?> mid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        ArgumentNullException.ThrowIfNull(mid);

        double pip = Pip(symbol);
        if (QuoteToUsd(QuoteCurrency(symbol), mid) is not double q)
        {
            return double.NaN;
        }
        // Example: EURUSD with 100000 units gives 0.0001 x 100000 x 1 = 10 USD. USDJPY with 100000
        // units and a USDJPY mid of 150 gives 0.01 x 100000 / 150, about 6.67 USD, when no JPYUSD
        // mid is found.
        return pip * units * q;
    }

    /// <summary>Moltiplicatore per convertire un importo nella valuta data
    /// in USD, attraverso il mid corrente della cross che la contiene:
    /// <c>USD</c> verso se stessa vale 1, <c>xUSD</c> il mid diretto,
    /// <c>USDx</c> il suo reciproco. <c>null</c> se nessuna delle due cross
    /// ha un mid positivo.</summary>
    public static double? QuoteToUsd(string currency, Func<string, double?> mid)
    {
        ArgumentNullException.ThrowIfNull(mid);
        // Upper-casing lets callers pass the currency in any case, and the symbol keys handed to
        // mid are always the upper-case currency followed by USD, or USD followed by it.
        currency = currency.ToUpperInvariant();
        if (currency == "USD")
        {
            return 1.0;
        }
        // The direct cross is tried first. The inverse cross is consulted only when the direct mid
        // is missing, zero or negative.
        if (mid(currency + "USD") is double direct && direct > 0)
        {
            return direct;
        }
        // Requiring a positive mid keeps the reciprocal from dividing by zero or flipping sign.
        if (mid("USD" + currency) is double inverse && inverse > 0)
        {
            return 1.0 / inverse;
        }
        return null;
    }

    /// <summary>Il P&amp;L in USD di una gamba: verso per unita' pari al
    /// movimento di prezzo dall'entrata all'uscita, convertito in USD dalla
    /// valuta di quotazione. <c>NaN</c> se la conversione non e'
    /// disponibile.</summary>
    public static double LegPnlUsd(string symbol, bool isBuy, double units, double entry, double exit, Func<string, double?> mid)
    {
        // The sign makes a sell profit when price falls: selling 10000 units from 0.8520 down to
        // 0.8500 gives a move of -1 x 10000 x -0.0020 = +20 in the quote currency.
        double sign = isBuy ? 1 : -1;
        double move = sign * units * (exit - entry);
        // The move is in the quote currency and is converted at whatever mid the caller's function
        // returns now.
        if (QuoteToUsd(QuoteCurrency(symbol), mid) is not double q)
        {
            return double.NaN;
        }
        return move * q;
    }

    /// <summary>Notional in USD di una gamba: unita' x price x
    /// quoteToUsd. NaN se la conversione della valuta di quotazione non
    /// e' disponibile.</summary>
    public static double NotionalUsd(string symbol, double units, double price, Func<string, double?> mid)
    {
        if (QuoteToUsd(QuoteCurrency(symbol), mid) is not double q)
        {
            return double.NaN;
        }
        // Example: 100000 USDJPY at 150 with a USDJPY mid of 150 gives 100000 x 150 / 150 = 100000
        // USD, the base amount expressed in USD.
        return units * price * q;
    }
}
