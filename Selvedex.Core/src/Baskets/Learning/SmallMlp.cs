/*
 * Scores a feature vector as a probability through one ReLU hidden layer and a sigmoid output, and
 * trains the weights with hand-written backpropagation and Adam. Every raw input goes through the
 * shared RollingStandardizer first. Predict reads the standardizer without updating it, and Update
 * updates it and then trains on the single standardized row. TrainBatchRaw, ForwardRaw and
 * GradientCheck expect rows already standardized through Standardize. All training paths share one
 * step counter and one set of Adam moments, so interleaved calls form a single optimizer history.
 * ToJson and FromJson round-trip shape, seed, weights, seen count and standardizer, but not the
 * Adam state.
 */
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Piccola rete neurale feed-forward: input → strato nascosto (ReLU) → uscita sigmoide. Addestrata
/// con Adam mini-batch sulla log-loss. Solo C#, nessuna dipendenza esterna, nessun
/// Math.NET. I pesi vivono in <c>double[]</c>.
///
/// <para><b>Forma dell'input.</b> Il costruttore accetta un <see cref="RollingStandardizer"/> e
/// lo tiene come campo, così training, forward raw e persistenza condividono la STESSA
/// standardizzazione. <see cref="ForwardRaw"/> espone il passaggio puro (non standardizza)
/// per la prova numerica del gradient-check sugli input già standardizzati.</para>
///
/// <para>Init uniforme entro <c>[-√(6/fan_in), +√(6/fan_in)]</c>, Adam β₁=0.9, β₂=0.999, ε=1e-8.
/// <c>System.Random</c> produce numeri casuali propri: a parità di seme i pesi iniziali sono
/// riproducibili solo all'interno di .NET.</para>
/// </summary>
public sealed class SmallMlp : IModel
{
    private readonly int _inputs;
    private readonly int _hidden;
    /// <summary>
    /// The layout is row-major: the weight from input k to hidden unit j sits at j * _inputs + k,
    /// so with 5 inputs index 12 is unit 2, input 2.
    /// </summary>
    private readonly double[] _w1; // hidden×inputs
    private readonly double[] _b1; // hidden
    private readonly double[] _w2; // hidden
    private double _b2;
    /// <summary>
    /// Adam first and second moments, one pair per parameter group; they start at zero and are
    /// neither copied by Clone nor written to JSON.
    /// </summary>
    private readonly double[] _m1, _v1, _mb1, _vb1, _m2, _v2;
    private double _mb2, _vb2;
    /// <summary>
    /// Counts the Adam steps taken and drives the bias correction; one batch raises it once for all
    /// parameter groups.
    /// </summary>
    private int _step;
    /// <summary>
    /// Raised by Update or overwritten by MarkSeen; TrainBatchRaw on its own leaves it unchanged.
    /// </summary>
    private int _seen;
    private readonly int _seed;
    private readonly RollingStandardizer _std;

    /// <summary>
    /// Crea una rete con pesi iniziali derivati dal seme dato. <paramref name="standardizer"/> nullo
    /// crea una finestra interna (non per la produzione — passare sempre quello del chiamante per
    /// tenerne traccia).
    /// </summary>
    public SmallMlp(int inputs, int hidden = 16, int seed = 42, RollingStandardizer? standardizer = null)
    {
        _inputs = inputs;
        _hidden = hidden;
        _seed = seed;
        var rng = new Random(seed);
        _w1 = Init(hidden * inputs, inputs, rng);
        _b1 = new double[hidden];
        // Output weights use fan-in equal to hidden; the output bias _b2 stays zero until training
        // moves it.
        _w2 = Init(hidden, hidden, rng);
        _m1 = new double[_w1.Length]; _v1 = new double[_w1.Length];
        _mb1 = new double[hidden]; _vb1 = new double[hidden];
        _m2 = new double[hidden]; _v2 = new double[hidden];
        _std = standardizer ?? new RollingStandardizer(inputs, 200.0);
    }

    public string Name => "mlp16";
    public int InputCount => _inputs;
    public int Seen => _seen;
    public int Seed => _seed;

    private static double[] Init(int size, int fanIn, Random rng)
    {
        // For fan-in 4 the limit is √1.5 ≈ 1.225, so each weight is drawn uniformly from about
        // [-1.225, 1.225].
        double lim = Math.Sqrt(6.0 / fanIn);
        var w = new double[size];
        for (int i = 0; i < size; i++) w[i] = (rng.NextDouble() * 2 - 1) * lim;
        return w;
    }

    public double Predict(double[] features)
    {
        // Passing update: false keeps predictions from moving the standardizer's statistics.
        double[] z = _std.Transform(features, update: false);
        return Forward(z, new double[_hidden]);
    }

    /// <summary>Forward sull'input GIÀ standardizzato (per la prova numerica del gradient-check).</summary>
    public double ForwardRaw(double[] z) => Forward(z, new double[_hidden]);

    /// <summary>
    /// Writes the hidden activations into h as a side effect, and the backward passes in
    /// TrainBatchRaw and GradientCheck read them from there, so h must have length _hidden.
    /// </summary>
    private double Forward(double[] z, double[] h)
    {
        for (int j = 0; j < _hidden; j++)
        {
            double a = _b1[j];
            int off = j * _inputs;
            for (int k = 0; k < _inputs; k++) a += _w1[off + k] * z[k];
            h[j] = a > 0 ? a : 0; // ReLU
        }
        double o = _b2;
        for (int j = 0; j < _hidden; j++) o += _w2[j] * h[j];
        return OnlineLogistic.Sigmoid(o);
    }

    /// <summary>Una singola osservazione: standardizza (aggiornando) e fa un passo di Adam.</summary>
    public void Update(double[] features, int label)
    {
        double[] z = _std.Transform(features, update: true);
        // Each observation is a one-row batch with a fixed learning rate of 1e-3 and L2 of 1e-4,
        // so every call is one full Adam step.
        TrainBatchRaw(new[] { z }, new[] { label }, learningRate: 1e-3, l2: 1e-4);
        _seen++;
    }

    /// <summary>Standardizza un vettore tramite il medesimo <see cref="RollingStandardizer"/>.</summary>
    public double[] Standardize(double[] features, bool update) => _std.Transform(features, update);

    /// <summary>Stima media/dev.std del <see cref="RollingStandardizer"/> sui vettori grezzi dati.</summary>
    public void FitStandardizer(IReadOnlyList<double[]> rows) => _std.Fit(rows);

    /// <summary>
    /// Passaggio di addestramento su feature GIÀ standardizzate: log-loss media + gradiente manuale
    /// (backpropagation a mano) + un passo Adam. <paramref name="z"/> nullo o <paramref name="labels"/>
    /// nullo sollevano <see cref="ArgumentNullException"/>.
    /// </summary>
    public double TrainBatchRaw(double[][] z, int[] labels, double learningRate, double l2 = 1e-4)
    {
        ArgumentNullException.ThrowIfNull(z);
        ArgumentNullException.ThrowIfNull(labels);
        var dW1 = new double[_w1.Length];
        var db1 = new double[_hidden];
        var dW2 = new double[_hidden];
        double db2 = 0;
        // One hidden buffer serves every row because Forward overwrites all of its elements, so it
        // needs no reset between rows.
        var h = new double[_hidden];
        double loss = 0;

        for (int i = 0; i < z.Length; i++)
        {
            double p = Forward(z[i], h);
            // Etichetta in double; il clamp di p tiene finita la log-loss anche a p=0 o p=1.
            double y = labels[i];
            double pc = Math.Clamp(p, 1e-7, 1 - 1e-7);
            loss += -(y * Math.Log(pc) + (1 - y) * Math.Log(1 - pc));

            // Uses the unclamped p, so the clamp affects only the reported loss and not the
            // gradient.
            double dO = p - y; // derivata della log-loss rispetto al logit (sigmoide + log-loss)
            db2 += dO;
            for (int j = 0; j < _hidden; j++)
            {
                dW2[j] += dO * h[j];
                // An inactive unit adds nothing to dW1 or db1 for this row; its zero contribution
                // to dW2 was already added.
                if (h[j] <= 0) continue; // ReLU: derivata nulla al di sotto di zero
                double dH = dO * _w2[j];
                db1[j] += dH;
                int off = j * _inputs;
                double[] zi = z[i];
                for (int k = 0; k < _inputs; k++) dW1[off + k] += dH * zi[k];
            }
        }

        // Math.Max covers an empty batch: invN becomes 1, the loss is 0, and the step is driven
        // only by the L2 term on the weights.
        double invN = 1.0 / Math.Max(1, z.Length);
        // L2 is added after averaging and applies only to the weight matrices, never to the
        // biases.
        for (int i = 0; i < _w1.Length; i++) dW1[i] = dW1[i] * invN + l2 * _w1[i];
        for (int j = 0; j < _hidden; j++) { db1[j] *= invN; dW2[j] = dW2[j] * invN + l2 * _w2[j]; }
        db2 *= invN;

        // The counter rises before the updates so that bias correction never divides by 1 - β⁰ =
        // 0.
        _step++;
        Adam(_w1, dW1, _m1, _v1, learningRate);
        Adam(_b1, db1, _mb1, _vb1, learningRate);
        Adam(_w2, dW2, _m2, _v2, learningRate);
        AdamScalar(ref _b2, db2, ref _mb2, ref _vb2, learningRate);
        return loss * invN;
    }

    /// <summary>
    /// Confronta il gradiente analitico (backprop a mano) con il finite difference di un singolo
    /// peso — prova che la RETE CALCOLA IL GRADIENTE GIUSTO.
    /// </summary>
    public (double Analytic, double Numeric) GradientCheck(double[] z, int label, int weightIndex, double eps = 1e-5)
    {
        ArgumentNullException.ThrowIfNull(z);
        double Loss(double p, int y)
        {
            double pc = Math.Clamp(p, 1e-9, 1 - 1e-9);
            return -(y * Math.Log(pc) + (1 - y) * Math.Log(1 - pc));
        }

        var h = new double[_hidden];

        double dO = Forward(z, h) - label;
        // Splits weightIndex with the same row-major layout as _w1.
        int j = weightIndex / _inputs;
        int k = weightIndex % _inputs;
        // The single-row derivative of the log-loss, without the L2 term and zero for an inactive
        // unit, matches what TrainBatchRaw accumulates before averaging.
        double analytic = h[j] > 0 ? dO * _w2[j] * z[k] : 0.0;
        double orig = _w1[weightIndex];
        _w1[weightIndex] = orig + eps;
        double lp = Loss(Forward(z, h), label);
        _w1[weightIndex] = orig - eps;
        double lm = Loss(Forward(z, h), label);
        _w1[weightIndex] = orig;
        // Central difference; the weight was restored just above, so the model is unchanged after
        // the check.
        double numeric = (lp - lm) / (2 * eps);
        return (analytic, numeric);
    }

    private void Adam(double[] w, double[] g, double[] m, double[] v, double lr)
    {
        const double b1 = 0.9, b2 = 0.999, eps = 1e-8;
        // Bias correction offsets the zero start of m and v: at step 1, bc1 = 0.1 and bc2 = 0.001,
        // so mh = g and vh = g², and each weight moves by about lr in the direction of -g.
        double bc1 = 1 - Math.Pow(b1, _step), bc2 = 1 - Math.Pow(b2, _step);
        for (int i = 0; i < w.Length; i++)
        {
            m[i] = b1 * m[i] + (1 - b1) * g[i];
            v[i] = b2 * v[i] + (1 - b2) * g[i] * g[i];
            double mh = m[i] / bc1, vh = v[i] / bc2;
            w[i] -= lr * mh / (Math.Sqrt(vh) + eps);
        }
    }

    private void AdamScalar(ref double w, double g, ref double m, ref double v, double lr)
    {
        const double b1 = 0.9, b2 = 0.999, eps = 1e-8;
        double bc1 = 1 - Math.Pow(b1, _step), bc2 = 1 - Math.Pow(b2, _step);
        m = b1 * m + (1 - b1) * g;
        v = b2 * v + (1 - b2) * g * g;
        w -= lr * (m / bc1) / (Math.Sqrt(v / bc2) + eps);
    }

    /// <summary>
    /// Copia dei pesi e del conteggio delle righe viste; i momenti dell'optimizer ripartono da zero
    /// e lo standardizzatore è condiviso con l'originale.
    /// </summary>
    public SmallMlp Clone()
    {
        // Building with the same seed yields arrays of the right size; their random weights are
        // overwritten below, and the Adam moments and step count stay at zero.
        var copy = new SmallMlp(_inputs, _hidden, _seed, _std);
        // `_std` è lo stesso riferimento, non una copia.
        Array.Copy(_w1, copy._w1, _w1.Length);
        Array.Copy(_b1, copy._b1, _b1.Length);
        Array.Copy(_w2, copy._w2, _w2.Length);
        copy._b2 = _b2;
        copy._seen = _seen;
        return copy;
    }

    /// <summary>
    /// Sovrascrive i pesi dal modello dato (i momenti Adam restano come sono). <paramref name="other"/>
    /// nullo solleva <see cref="ArgumentNullException"/>.
    /// </summary>
    public void CopyWeightsFrom(SmallMlp other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Copies as many elements as this model holds, so other must have at least the same input
        // and hidden sizes.
        Array.Copy(other._w1, _w1, _w1.Length);
        Array.Copy(other._b1, _b1, _b1.Length);
        Array.Copy(other._w2, _w2, _w2.Length);
        _b2 = other._b2;
    }

    /// <summary>
    /// Replaces the count rather than adding to it.
    /// </summary>
    public void MarkSeen(int rows) => _seen = rows;

    public int Hidden => _hidden;

    /// <summary>Snapshot leggibile per la scheda modello.</summary>
    public MlpSummary Summarize(bool challengerWins)
    {
        double s1 = 0;
        foreach (double w in _w1) s1 += w * w;
        double s2 = 0;
        int dead = 0;
        foreach (double w in _w2)
        {
            s2 += w * w;
            // An output weight below 1e-3 in absolute value is counted as dead, since its hidden
            // unit barely reaches the output.
            if (Math.Abs(w) < 1e-3) dead++;
        }
        // Both norms are Euclidean, taken over all first-layer weights and all output weights.
        return new MlpSummary(_hidden, _seed, _seen, _b2, Math.Sqrt(s1), Math.Sqrt(s2), dead, _std.Count, challengerWins);
    }

    public string ToJson()
    {
        using var mem = new MemoryStream();
        using (var w = new Utf8JsonWriter(mem, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("type", Name);
            w.WriteNumber("inputs", _inputs);
            w.WriteNumber("hidden", _hidden);
            w.WriteNumber("seed", _seed);
            w.WriteNumber("seen", _seen);
            w.WriteNumber("b2", _b2);
            RollingStandardizer.Arr(w, "w1", _w1);
            RollingStandardizer.Arr(w, "b1", _b1);
            RollingStandardizer.Arr(w, "w2", _w2);
            _std.Write(w);
            w.WriteEndObject();
        }
        // The inner block disposes the writer before the buffer is read, so all output has been
        // flushed into mem.
        return System.Text.Encoding.UTF8.GetString(mem.ToArray());
    }

    public static SmallMlp FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The standardizer is read first and passed in, so the loaded network uses the saved
        // statistics instead of a fresh window.
        var m = new SmallMlp(root.GetProperty("inputs").GetInt32(), root.GetProperty("hidden").GetInt32(),
            root.GetProperty("seed").GetInt32(), RollingStandardizer.Read(root.GetProperty("standardizer")));
        // Overwrites the constructor's seeded weights; the Adam state starts from zero because
        // ToJson writes none.
        Array.Copy(RollingStandardizer.Nums(root.GetProperty("w1")), m._w1, m._w1.Length);
        Array.Copy(RollingStandardizer.Nums(root.GetProperty("b1")), m._b1, m._b1.Length);
        Array.Copy(RollingStandardizer.Nums(root.GetProperty("w2")), m._w2, m._w2.Length);
        m._b2 = root.GetProperty("b2").GetDouble();
        m._seen = root.GetProperty("seen").GetInt32();
        return m;
    }

    public string Describe()
        => string.Create(CultureInfo.InvariantCulture, $"MLP {_inputs}→{_hidden}→1, seme {_seed}, {_seen} righe");
}
