/*
 * Formats a symbol's quote for display, showing a dash wherever the price it depends on is not
 * positive.
 */
using System;

namespace Selvedex.Engine;

/// <summary>One decimalised quote, with its age.</summary>
public sealed record QuoteRow(
    string Symbol,
    double Bid,
    double Ask,
    double SpreadPips,
    DateTime TimeUtc,
    double AgeSeconds)
{
    public string BidDisplay => Bid > 0 ? Bid.ToString("0.00000", System.Globalization.CultureInfo.CurrentCulture) : "—";
    public string AskDisplay => Ask > 0 ? Ask.ToString("0.00000", System.Globalization.CultureInfo.CurrentCulture) : "—";
    /// <summary>
    /// The dash is keyed on Bid, not on the spread value, so a zero bid hides the spread even when
    /// Ask is set.
    /// </summary>
    public string SpreadDisplay => Bid > 0 ? SpreadPips.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) : "—";
}
