/*
 * Groups labelled baskets by one attribute at a time and turns each group into a CSV-ready row.
 * Each row holds the group's count, mean label, mean and total net PnL, and a verdict. Build runs
 * one grouping pass per dimension in a fixed order, and every pass appends to one shared list.
 * Bucket, HourOf and F turn raw feature values into invariant-culture labels, so the rows of a
 * dimension sort by label text, not by numeric value.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Una riga della tabella di calibrazione: per un bucket di una dimensione,
/// quante volte il setup ha chiuso in grado e quanto ha pagato in media.
///
/// Serve a una cosa sola: far dire all'operatore, in una pagina, dove il modello
/// vince e dove perde.
/// </summary>
public static class CalibrationTables
{
	public const string Header = "dimensione;bucket;n;win_rate;pnl_medio;pnl_totale;motivazione";

	public sealed record Row(
		string Dimension,
		string Bucket,
		int Count,
		double WinRate,
		double MeanPnl,
		double TotalPnl)
	{
		/// <summary>
		/// The verdict checks sample size first: a group under 20 rows is only indicative, whatever
		/// its rates. Otherwise both conditions must hold for a profit bucket, so n 30, win rate
		/// 0.6 and mean PnL -5 give a loss bucket.
		/// </summary>
		public string ToCsv()
			=> string.Create(CultureInfo.InvariantCulture,
				$"{Dimension};{Bucket};{Count};{WinRate:0.000};{MeanPnl:0.00};{TotalPnl:0.00};{(Count < 20
					? "campione piccolo: indicativo"
					: WinRate >= 0.5 && MeanPnl > 0 ? "bucket in utile" : "bucket in perdita")}");
	}

	public static List<Row> Build(IReadOnlyList<LabelledBasket> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);
		var result = new List<Row>();

		// Bucket sul solo |z|.
		Add("abs_z", r => Bucket(Math.Abs(r.Features[0]), [1.5, 2.0, 2.5, 3.0]));

		// Cointegrazione peggiore tra le coppie del basket.
		Add("rho_W", r => Bucket(r.Features[2], [-0.9, -0.8, -0.7, -0.6, 0.0]));

		Add("ora_utc", r => $"{HourOf(r.Features[13], r.Features[14]):00}h");
		Add("giorno", r => ((DayOfWeek)(int)r.Features[15]).ToString());
		Add("minuti_evento", r => Bucket(r.Features[16], [60, 180, 720]));
		Add("sentiment_4h", r => Bucket(r.Features[20], [-0.2, -0.05, 0.05, 0.2]));
		Add("preset", r => r.Preset);
		Add("basket", r => r.Basket);
		Add("verso", r => r.Features[27] > 0.5 ? "compra il cross" : "vende il cross");

		return result;

		void Add(string dimension, Func<LabelledBasket, string> bucket)
		{
			// Every dimension sees every row, so the counts and PnL totals add up again for each
			// dimension. Groups are ordered by ordinal key comparison.
			foreach (var group in rows.GroupBy(bucket).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				var n = group.Count();
				result.Add(new Row(
					dimension,
					group.Key,
					n,
					group.Average(r => r.Label),
					group.Average(r => r.PnlNetUsd),
					group.Sum(r => r.PnlNetUsd)));
			}
		}
	}

	/// <summary>
	/// Estremi ordinati ascendenti, ciechi al NaN (finiscono nell'ultima fascia,
	/// che è dove il sistema mette i dati mancanti come dati mancanti).
	/// </summary>
	private static string Bucket(double v, double[] edges)
	{
		// Returns the band below the first edge that v is under: 2.2 with edges 1.5, 2.0, 2.5, 3.0
		// gives "2 – 2.5". NaN compares false to every edge, so it falls through to the final ≥
		// band.
		for (var i = 0; i < edges.Length; i++)
			if (v < edges[i])
				return i == 0 ? F($"< {edges[0]}") : F($"{edges[i - 1]} – {edges[i]}");
		return F($"≥ {edges[^1]}");
	}

	/// <summary>
	/// L'ora UTC dal seno/coseno: non c'è un'ora nello snapshot, c'è una coppia
	/// di componenti armoniche che evita la discontinuità tra le 23 e l'1.
	/// </summary>
	private static int HourOf(double sin, double cos)
	{
		var angle = Math.Atan2(sin, cos);
		if (angle < 0) angle += 2 * Math.PI;
		// With sin 1 and cos 0 the angle is π/2, a quarter turn, so the hour is 6. An angle worth
		// 23.6 rounds to 24, and the modulo maps it to 0h.
		return (int)Math.Round(angle / (2 * Math.PI) * 24) % 24;
	}

	/// <summary>
	/// Etichetta con la cultura invariante: nel report una fascia DEVE valere
	/// sul server italiano come sulla macchina su cui gira il test.
	/// </summary>
	private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
