/*
 * Scores feature vectors with a logistic regression trained one labelled row at a time by
 * stochastic gradient descent. Every call goes through the embedded standardizer. Update advances
 * its statistics and then takes a gradient step, while Predict, Explain and Score only read them,
 * so scores stay the same between updates. Summarize, Explain, Rebuild and Top turn weights and
 * per-feature contributions into named rows. ToJson and FromJson round-trip the weights, bias,
 * counters and standardizer state.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Regressione logistica online (SGD) con lo standardizzatore salvato dentro
/// il modello.
/// </summary>
public sealed class OnlineLogistic(
	int inputs,
	double learningRate = 0.01,
	double l2 = 0.001,
	RollingStandardizer? standardizer = null) : IModel
{
	private readonly double[] _w = new double[inputs];
	private double _b;
	private readonly double _l2 = l2;
	private readonly double _lr0 = learningRate;
	private int _seen;
	private readonly RollingStandardizer _std = standardizer ?? new RollingStandardizer(inputs);

	public string Name => "logistic";
	public int InputCount => _w.Length;
	public int Seen => _seen;
	public double LearningRate0 => _lr0;
	public double L2 => _l2;
	public double Bias => _b;

	/// <summary>
	/// The step decays with the rows seen: with lr0 0.01 it is 0.005 after 1000 rows and 0.0025
	/// after 3000.
	/// </summary>
	public double LearningRate => _lr0 / (1 + _seen / 1000.0);

	/// <summary>Foto dei pesi con il nome e il valore della normalizzazione.</summary>
	public LogisticSummary Summarize()
	{
		var stats = _std.Stats();
		var weights = new List<FeatureWeight>(_w.Length);
		var norm = 0.0;
		for (var i = 0; i < _w.Length; i++)
		{
			norm += _w[i] * _w[i];
			weights.Add(new FeatureWeight(
				i,
				NameOf(i),
				LabelOf(i),
				_w[i],
				i < stats.Mean.Count ? stats.Mean[i] : double.NaN,
				i < stats.StdDev.Count ? stats.StdDev[i] : double.NaN));
		}

		// Ordinate per impatto assoluto: il peso più grande è quello che conta
		// di più nella previsione, a parità di deviazione dalla media.
		weights.Sort((a, b)
			=> Math.Abs(b.Weight).CompareTo(Math.Abs(a.Weight)) is var c && c != 0 ? c : a.Index.CompareTo(b.Index));
		return new LogisticSummary(
			_w.Length,
			_seen,
			_lr0,
			LearningRate,
			_l2,
			_b,
			Math.Sqrt(norm),
			stats.Count,
			stats.HalfLifeRows,
			weights);
	}

	/// <summary>z_j e w_j z_j normalizzati per la previsione delle feature grezze.</summary>
	public IReadOnlyList<FeatureValue> Explain(double[] features)
	{
		ArgumentNullException.ThrowIfNull(features);
		var z = _std.Transform(features, false);
		var rows = new FeatureValue[_w.Length];
		for (var i = 0; i < _w.Length; i++)
		{
			var raw = i < features.Length ? features[i] : double.NaN;
			rows[i] = new FeatureValue(i, NameOf(i), LabelOf(i), raw, z[i], _w[i] * z[i]);
		}

		return rows;
	}

	/// <summary>Previsione, bias e addendi z_j e w_j z_j normalizzati.</summary>
	public ScoreExplanation Score(double[] features)
	{
		ArgumentNullException.ThrowIfNull(features);
		// When seen is 0 this returns ScoreExplanation.None instead of a score.
		return _seen == 0 ? ScoreExplanation.None : new ScoreExplanation(Predict(features), _b, Explain(features));
	}

	/// <summary>Lo stesso addendo, dalle componenti seguite durante l'addestramento.</summary>
	public static IReadOnlyList<FeatureValue> Rebuild(
		IReadOnlyList<double> features,
		IReadOnlyList<double> z,
		IReadOnlyList<double> contributions)
	{
		ArgumentNullException.ThrowIfNull(features);
		ArgumentNullException.ThrowIfNull(z);
		ArgumentNullException.ThrowIfNull(contributions);
		// Lists of differing length are cut to the shortest one.
		var n = Math.Min(features.Count, Math.Min(z.Count, contributions.Count));
		var rows = new FeatureValue[n];
		for (var i = 0; i < n; i++)
			rows[i] = new FeatureValue(i, NameOf(i), LabelOf(i), features[i], z[i], contributions[i]);

		return rows;
	}

	/// <summary>I contributi più grandi in valore assoluto.</summary>
	public static IReadOnlyList<FeatureValue> Top(IReadOnlyList<FeatureValue> values, int count)
	{
		ArgumentNullException.ThrowIfNull(values);
		// Non-finite contributions are dropped, and a negative count yields an empty list.
		return [.. values
			.Where(v => double.IsFinite(v.Contribution))
			.OrderByDescending(v => Math.Abs(v.Contribution))
			.ThenBy(v => v.Index)
			.Take(Math.Max(0, count))];
	}

	private static string NameOf(int i)
		=> i < LearningFeatures.Names.Length ? LearningFeatures.Names[i] : string.Create(CultureInfo.InvariantCulture, $"f{i}");

	private static string LabelOf(int i)
		=> i < LearningFeatures.Labels.Length ? LearningFeatures.Labels[i] : NameOf(i);

	public double Predict(double[] features) => Sigmoid(Dot(_std.Transform(features, false)) + _b);

	public void Update(double[] features, int label)
	{
		// The standardizer learns from this row too, but z uses its earlier statistics, as Predict
		// would have seen them.
		var z = _std.Transform(features, true);
		// err is the log-loss gradient with respect to the logit, the prediction minus the label.
		// Predicting 0.8 for label 1 gives -0.2, which raises the weights of features with
		// positive z.
		var err = Sigmoid(Dot(z) + _b) - label;
		var step = LearningRate;
		for (var i = 0; i < _w.Length; i++)
			_w[i] -= step * (err * z[i] + _l2 * _w[i]);
		_b -= step * err;
		_seen++;
	}

	private double Dot(double[] z)
	{
		var s = 0.0;
		for (var i = 0; i < _w.Length; i++)
			s += _w[i] * z[i];
		return s;
	}

	/// <summary>
	/// Clamping the logit to ±40 keeps Math.Exp finite. Beyond that range the output is already
	/// within about 4e-18 of 0 or 1.
	/// </summary>
	public static double Sigmoid(double x) => 1 / (1 + Math.Exp(-Math.Clamp(x, -40.0, 40.0)));

	public string ToJson()
	{
		using var stream = new MemoryStream();
		using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
		w.WriteStartObject();
		w.WriteString("type", Name);
		w.WriteNumber("inputs", _w.Length);
		w.WriteNumber("seen", _seen);
		w.WriteNumber("lr0", _lr0);
		w.WriteNumber("l2", _l2);
		w.WriteNumber("bias", _b);
		RollingStandardizer.Arr(w, "weights", _w);
		_std.Write(w);
		w.WriteEndObject();
		w.Flush();
		return Encoding.UTF8.GetString(stream.ToArray());
	}

	public static OnlineLogistic FromJson(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		// The input count comes from the length of the weights array. The stored inputs and type
		// fields are not read.
		var weights = RollingStandardizer.Nums(root.GetProperty("weights"));
		var model = new OnlineLogistic(
			weights.Length,
			root.GetProperty("lr0").GetDouble(),
			root.GetProperty("l2").GetDouble(),
			RollingStandardizer.Read(root.GetProperty("standardizer")));
		Array.Copy(weights, model._w, weights.Length);
		model._b = root.GetProperty("bias").GetDouble();
		model._seen = root.GetProperty("seen").GetInt32();
		return model;
	}

	public string Describe()
		=> string.Create(CultureInfo.InvariantCulture,
			$"logistica: {_seen} righe, |w| {Math.Sqrt(_w.Sum(x => x * x)):0.000}, b {_b:+0.000;-0.000}");
}
