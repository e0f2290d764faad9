/*
 * Turns a closed basket's outcome into one semicolon-separated line and back. ToCsv writes the
 * columns in Header order, using the helper N for doubles. Parse reverses this by position and
 * returns null for the header row, short rows or badly formatted fields. A non-finite double is
 * written as an empty cell and read back as NaN. Through that empty cell, IsLoneLeg and HasLabel
 * survive a round trip.
 */
using System;
using System.Globalization;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Una riga CSV con l'esito di un basket chiuso, campione di training del sizer ML.
/// </summary>
public sealed record BasketOutcomeRow(
    string BasketId, string RunId, string Basket, string Mode, string Preset,
    DateTime OpenedUtc, DateTime ClosedUtc, bool BuyCross,
    double EntryZ, double ExitZ,
    double PnlGrossUsd, double PnlNetUsd,
    double PipsGross, double CostPips, double CostUsd, double SlippagePips,
    int Adds, int BarsHeld, string ExitReason,
    double EquityAtEntry, double PMlAtEntry,
    string Motivazione)
{
    /// <summary>
    /// Parse reads fields by this column order, so adding, removing or moving a column means
    /// changing both ToCsv and Parse.
    /// </summary>
    public const string Header = "basket_id;run_id;basket;mode;preset;opened_utc;closed_utc;buy_cross;entry_z;exit_z;pnl_gross_usd;pnl_net_usd;pips_gross;cost_pips;cost_usd;slippage_pips;adds;bars_held;exit_reason;equity_at_entry;p_ml_at_entry;label;durata_min;motivazione";

    /// <summary>Label binaria — 1 se il basket ha chiuso in profitto al netto.</summary>
    public int Label => PnlNetUsd > 0 ? 1 : 0;

    /// <summary>
    /// Vero se l'esito del basket non e verificato: la riga non vale come label (<see cref="HasLabel"/>).
    /// </summary>
    public bool Unverified { get; init; }

    /// <summary>Vero se l'esito del basket e stato corretto.</summary>
    public bool Corrected { get; init; }

    /// <summary>
    /// True se il basket e verificato e ha un <see cref="PnlNetUsd"/> finito, usabile come label.
    /// </summary>
    public bool HasLabel => !Unverified && double.IsFinite(PnlNetUsd);

    /// <summary>
    /// Vero su una riga lone-leg — il gruppo chiuso senza aver mai aperto: <see cref="EntryZ"/> vuoto.
    /// </summary>
    public bool IsLoneLeg => !double.IsFinite(EntryZ);

    /// <summary>
    /// The label cell is left empty when PnlNetUsd is not finite. Duration is written in whole
    /// minutes, so opened 10:00 and closed 11:30 gives "90". Semicolons and line breaks in
    /// Motivazione are replaced so the row stays on one line with exactly 24 cells.
    /// </summary>
    public string ToCsv() => string.Join(';',
        BasketId, RunId, Basket, Mode, Preset,
        OpenedUtc.ToString("O", CultureInfo.InvariantCulture),
        ClosedUtc.ToString("O", CultureInfo.InvariantCulture),
        BuyCross ? "1" : "0",
        N(EntryZ), N(ExitZ),
        N(PnlGrossUsd), N(PnlNetUsd), N(PipsGross), N(CostPips), N(CostUsd), N(SlippagePips),
        Adds.ToString(CultureInfo.InvariantCulture),
        BarsHeld.ToString(CultureInfo.InvariantCulture),
        ExitReason,
        N(EquityAtEntry), N(PMlAtEntry),
        double.IsFinite(PnlNetUsd) ? Label.ToString(CultureInfo.InvariantCulture) : string.Empty,
        ((ClosedUtc - OpenedUtc).TotalMinutes).ToString("0", CultureInfo.InvariantCulture),
        Motivazione.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' '));

    /// <summary>
    /// Finite values keep at most six decimals with trailing zeros dropped, so 1.23456789 becomes
    /// "1.234568" and 2.5 stays "2.5".
    /// </summary>
    private static string N(double v) => double.IsFinite(v)
        ? v.ToString("0.######", CultureInfo.InvariantCulture)
        : string.Empty;

    /// <summary>
    /// Parsing di una riga con almeno ventiquattro colonne (<see cref="Header"/>).
    /// <b><c>null</c> se non parsabile</b>: header, colonne mancanti o campo non valido.
    /// </summary>
    public static BasketOutcomeRow? Parse(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var f = line.Split(';');
        // Short rows are rejected before indexing. The header row is recognized by its first cell.
        if (f.Length < 24 || f[0] == "basket_id") return null;
        // Timestamps without an offset are taken as UTC, and the result is always converted to
        // UTC.
        static DateTime T(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        static double D(string s) => s.Length == 0 ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture);
        try
        {
            // Columns 21 and 22 are not read, because label and duration are recomputed from the
            // other fields. Motivazione comes from column 23.
            return new BasketOutcomeRow(f[0], f[1], f[2], f[3], f[4], T(f[5]), T(f[6]), f[7] == "1",
                D(f[8]), D(f[9]), D(f[10]), D(f[11]), D(f[12]), D(f[13]), D(f[14]), D(f[15]),
                int.Parse(f[16], CultureInfo.InvariantCulture), int.Parse(f[17], CultureInfo.InvariantCulture),
                f[18], D(f[19]), D(f[20]), f[23]);
        }
        catch (FormatException) { return null; }
    }
}
