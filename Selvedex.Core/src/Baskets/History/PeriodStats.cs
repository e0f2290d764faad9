/*
 * Holds performance totals for one time window and turns them into a single semicolon-separated
 * line whose fifteen fields follow the order of Header. Dates are written as round-trip ISO 8601
 * text, and integers and doubles use invariant culture, so the output does not change with the
 * machine's locale.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Estratto di performance calcolato su una finestra temporale.
/// </summary>
public sealed record PeriodStats(
    string   Periodo,
    DateTime FromUtc,
    DateTime ToUtc,
    int      NBasket,
    int      NPosizioni,
    int      Vinti,
    int      Persi,
    double   WinRate,
    double   PnlLordo,
    double   Fee,
    double   PnlNetto,
    double   MediaPerBasket,
    double   MaxDrawdownUsd,
    double   MovimentiDiCassa,
    string   Motivazione)
{
    /// <summary>Intestazione CSV standard (15 campi, separatore ';').</summary>
    public const string Header =
        "periodo;da_utc;a_utc;n_basket;n_posizioni;vinti;persi;win_rate;" +
        "pnl_lordo;fee;pnl_netto;media_per_basket;max_dd;movimenti_di_cassa;motivazione";

    /// <summary>
    /// Field order must match Header, so changing one means changing the other. Semicolons in
    /// Motivazione become commas so the free text cannot split into extra fields; Periodo is
    /// written unchanged.
    /// </summary>
    public string ToCsv() => string.Join(';',
    [
        Periodo,
        FromUtc.ToString("O", CultureInfo.InvariantCulture),
        ToUtc.ToString("O", CultureInfo.InvariantCulture),
        NBasket.ToString(CultureInfo.InvariantCulture),
        NPosizioni.ToString(CultureInfo.InvariantCulture),
        Vinti.ToString(CultureInfo.InvariantCulture),
        Persi.ToString(CultureInfo.InvariantCulture),
        N(WinRate),
        N(PnlLordo),
        N(Fee),
        N(PnlNetto),
        N(MediaPerBasket),
        N(MaxDrawdownUsd),
        N(MovimentiDiCassa),
        Motivazione.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ')
    ]);

    /// <summary>
    /// Writes up to four decimals without trailing zeros, so 12.5 gives "12.5" and 3.14159 gives
    /// "3.1416"; NaN or infinity becomes an empty field.
    /// </summary>
    private static string N(double v) =>
        double.IsFinite(v)
            ? v.ToString("0.####", CultureInfo.InvariantCulture)
            : string.Empty;
}
