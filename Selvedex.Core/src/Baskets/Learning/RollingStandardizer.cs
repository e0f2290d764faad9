/*
 * Keeps a per-feature mean and variance and maps raw feature vectors to clamped z-scores. The
 * statistics come either from Fit, a batch pass that replaces them, or from Transform with update
 * set, which blends each new row in with weight alpha. Write and Read carry the count, alpha,
 * means and variances through JSON, so a loaded instance resumes where it stopped.
 */
using System.Text.Json;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>Conteggio, half-life, medie e deviazioni standard dello standardizzatore.</summary>
public sealed record StandardizerStats(
	long Count,
	double HalfLifeRows,
	IReadOnlyList<double> Mean,
	IReadOnlyList<double> StdDev);

/// <summary>
/// Standardizzatore con media e varianza a decadimento esponenziale: le righe
/// recenti pesano di più di quelle lontane nel tempo, con una half-life in righe.
/// </summary>
public sealed class RollingStandardizer
{
	private readonly double[] _mean;
	private readonly double[] _var;
	private readonly double _alpha;
	private long _n;

	public RollingStandardizer(int size, double halfLifeRows = 200)
	{
		_mean = new double[size];
		_var = new double[size];
		// Alpha is chosen so that a row's weight halves after halfLifeRows further rows: a
		// half-life of 200 gives about 0.00346. Half-lives below 1 are raised to 1.
		_alpha = 1 - Math.Pow(0.5, 1.0 / Math.Max(1, halfLifeRows));
	}

	private RollingStandardizer(int size, double alpha, bool fromAlpha)
	{
		_mean = new double[size];
		_var = new double[size];
		// Any alpha outside the open interval (0, 1), NaN included, falls back to the 200-row
		// half-life.
		_alpha = fromAlpha && alpha > 0 && alpha < 1 ? alpha : 1 - Math.Pow(0.5, 1.0 / 200);
	}

	public long Count => _n;
	public double HalfLifeRows => _alpha is > 0 and < 1
		? Math.Log(0.5) / Math.Log(1 - _alpha)
		: double.NaN;

	public StandardizerStats Stats()
	{
		var mean = new double[_mean.Length];
		var std = new double[_mean.Length];
		for (var i = 0; i < _mean.Length; i++)
		{
			mean[i] = _n > 0 ? _mean[i] : double.NaN;
			std[i] = _n > 0 ? Math.Sqrt(Math.Max(0, _var[i])) : double.NaN;
		}

		return new StandardizerStats(_n, HalfLifeRows, mean, std);
	}

	/// <summary>Trasforma un vettore di feature.</summary>
	public double[] Transform(double[] x, bool update)
	{
		ArgumentNullException.ThrowIfNull(x);
		var z = new double[_mean.Length];
		for (var j = 0; j < _mean.Length; j++)
		{
			// A missing or non-finite value is replaced by the current mean. Its z is then 0, and
			// an update leaves the mean unchanged while the variance decays.
			var v = j < x.Length && double.IsFinite(x[j]) ? x[j] : _mean[j];
			// Until more than five rows have been seen, or while the variance is near zero, the
			// scale is 1, so early z-scores are raw offsets from the mean.
			var std = _n > 5 && _var[j] > 1e-12 ? Math.Sqrt(_var[j]) : 1.0;
			// z is taken from the statistics as they stood before this row is blended in.
			z[j] = Math.Clamp((v - _mean[j]) / std, -5.0, 5.0);
			if (update)
			{
				if (_n == 0) { _mean[j] = v; _var[j] = 0; }
				else
				{
					// Media e varianza esponenziali (Welford con decadimento α).
					var d = v - _mean[j];
					_mean[j] += _alpha * d;
					_var[j] = (1 - _alpha) * _var[j] + _alpha * d * d;
				}
			}
		}

		// The count grows once per vector, not once per feature.
		if (update) _n++;
		return z;
	}

	public void Fit(IReadOnlyList<double[]> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);
		if (rows.Count == 0)
			return;

		for (var j = 0; j < _mean.Length; j++)
		{
			var s = 0.0;
			var n = 0;
			foreach (var r in rows)
				if (j < r.Length && double.IsFinite(r[j]))
				{
					s += r[j];
					n++;
				}

			var m = n > 0 ? s / n : 0;
			var v = 0.0;
			foreach (var r in rows)
				if (j < r.Length && double.IsFinite(r[j]))
					v += (r[j] - m) * (r[j] - m);
			_mean[j] = m;
			// This is the sample variance over finite values only. The count set below still
			// includes rows with gaps.
			_var[j] = n > 1 ? v / (n - 1) : 0.0;
		}

		_n = rows.Count;
	}

	public void Write(Utf8JsonWriter w)
	{
		ArgumentNullException.ThrowIfNull(w);
		w.WriteStartObject("standardizer");
		w.WriteNumber("n", _n);
		w.WriteNumber("alpha", _alpha);
		Arr(w, "mean", _mean);
		Arr(w, "var", _var);
		w.WriteEndObject();
	}

	public static RollingStandardizer Read(JsonElement e)
	{
		var mean = Nums(e.GetProperty("mean"));
		// Un artefatto senza alpha salvata riceve l'alpha di default
		// (half-life di 200 righe).
		var alpha = e.TryGetProperty("alpha", out var a) && a.ValueKind == JsonValueKind.Number
			? a.GetDouble() : double.NaN;
		var s = new RollingStandardizer(mean.Length, alpha, fromAlpha: true);
		Array.Copy(mean, s._mean, mean.Length);
		Array.Copy(Nums(e.GetProperty("var")), s._var, mean.Length);
		s._n = e.GetProperty("n").GetInt64();
		return s;
	}

	internal static void Arr(Utf8JsonWriter w, string name, double[] values)
	{
		w.WriteStartArray(name);
		// JSON numbers cannot be NaN or infinity, so those values are written as 0.
		foreach (var v in values) w.WriteNumberValue(double.IsFinite(v) ? v : 0);
		w.WriteEndArray();
	}

	internal static double[] Nums(JsonElement e) =>
		e.EnumerateArray().Select(x => x.GetDouble()).ToArray();
}
