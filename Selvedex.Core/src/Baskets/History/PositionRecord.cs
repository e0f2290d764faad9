/*
 * Holds one basket position and turns it into one semicolon-separated CSV row. ToCsv writes its
 * fields in the same order as Header, so the two must change together.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Posizione CFD (aperta o chiusa) salvata per lo storico giornaliero del basket.
/// Copre l'intero ciclo di vita: <c>ClosedUtc</c> = null finché la posizione è ancora aperta.
/// </summary>
public sealed record PositionRecord(
    long PositionId,
    string Symbol,
    bool IsBuy,
    double Units,
    double OpenRate,
    double CloseRate,
    DateTime OpenedUtc,
    DateTime? ClosedUtc,
    double PnlGrossUsd,
    double FeesUsd,
    double PnlNetUsd,
    double Pips,
    string Origin,
    string BasketId,
    string Basket,
    string ExitReason,
    bool IsOpen,
    string Motivazione)
{
    /// <summary>
    /// durata_min has no stored property behind it; ToCsv fills it from DurationMinutes.
    /// </summary>
    public const string Header =
        "position_id;strumento;verso;unita;prezzo_apertura;prezzo_chiusura;" +
        "aperta_utc;chiusa_utc;pnl_lordo_usd;fee_usd;pnl_netto_usd;pip;" +
        "origine;basket_id;basket;motivo_uscita;aperta;durata_min;motivazione";

    /// <summary>
    /// While ClosedUtc is null, the span is measured up to the current UTC time, so the value grows
    /// between calls.
    /// </summary>
    public double DurationMinutes =>
        ((ClosedUtc ?? DateTime.UtcNow) - OpenedUtc).TotalMinutes;

    public string ToCsv()
    {
        // Numbers use invariant culture, so the decimal point is always '.' and never collides
        // with the ';' separator.
        string[] fields =
        [
            PositionId.ToString(CultureInfo.InvariantCulture),
            Symbol,
            IsBuy ? "long" : "short",
            N(Units),
            N(OpenRate),
            N(CloseRate),
            OpenedUtc.ToString("O", CultureInfo.InvariantCulture),
            ClosedUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            N(PnlGrossUsd),
            N(FeesUsd),
            N(PnlNetUsd),
            N(Pips),
            Origin,
            BasketId,
            Basket,
            ExitReason,
            IsOpen ? "1" : "0",
            DurationMinutes.ToString("0", CultureInfo.InvariantCulture),
            Motivazione.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' '),
        ];

        return string.Join(';', fields);
    }

    /// <summary>
    /// Keeps up to six decimals and drops trailing zeros, so 1.50 gives "1.5" and 0.1234567 gives
    /// "0.123457"; NaN or infinity gives an empty field.
    /// </summary>
    private static string N(double v) =>
        double.IsFinite(v)
            ? v.ToString("0.######", CultureInfo.InvariantCulture)
            : string.Empty;
}
