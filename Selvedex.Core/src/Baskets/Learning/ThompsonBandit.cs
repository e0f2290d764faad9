/*
 * Picks one of three presets for a volatility context by drawing once from each arm's Beta belief
 * and taking the highest draw, and learns by adding one to alpha on success or to beta on failure.
 * VolatilityContext maps a sigma forecast to context 0, 1 or 2 by tertiles of past forecasts.
 * Propose chooses a preset for that context, and Reward records the outcome against the same
 * context and preset. Propose samples only while exploratory choices stay within ExplorationCap;
 * otherwise it returns the arm with the highest expected belief. The Beta draws come from a Gamma
 * sampler and a Box-Muller normal that share one seeded generator.
 */
using System.Globalization;
using Selvedex.Core.Statistics;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Bandito a campionamento di Thompson su tre preset (CONS/MOD/AGG) per tre contesti di
/// volatilità. Ogni braccio ha una distribuzione Beta con
/// <c>(alpha=successi+1, beta=insuccessi+1)</c>; il braccio scelto è chi ha il valore campionato
/// più alto. Stato per contesto = tre alpha + tre beta, più i conteggi scalari delle scelte.
///
/// <para>Il campionamento usa <see cref="Random"/> di .NET: a parità di seme le scelte sono
/// riproducibili solo all'interno di .NET. L'alpha del braccio premiato e il beta del braccio
/// punito crescono soltanto, non calano mai.</para>
/// </summary>
public sealed class ThompsonBandit
{
    /// <summary>
    /// Indexed [context, preset], with presets cast to and from PresetName as 0, 1, 2; alpha minus
    /// 1 counts successes and beta minus 1 counts failures.
    /// </summary>
    private readonly double[,] _alpha; // contexts×3
    private readonly double[,] _beta;
    private readonly int _contexts;
    private readonly Random _rng;
    /// <summary>
    /// Counts every Propose call, whether it explored or not.
    /// </summary>
    private int _choices;
    /// <summary>
    /// Counts only the choices where the sampled arm differed from the expected-best arm.
    /// </summary>
    private int _explorations;

    // Tetto alla quota di scelte esplorative (diverse dal braccio col belief atteso più alto) sul
    // totale delle scelte. Non tocca alpha/beta: il belief del bandit resta inalterato.
    public double ExplorationCap { get; init; } = 0.1;

    public ThompsonBandit(int contexts = 3, int seed = 42)
    {
        _contexts = contexts;
        _alpha = new double[contexts, 3]; // Beta(1,1): nessuna conoscenza pregressa
        _beta = new double[contexts, 3];
        for (int c = 0; c < contexts; c++)
            for (int p = 0; p < 3; p++)
            {
                _alpha[c, p] = 1;
                _beta[c, p] = 1;
            }
        _rng = new Random(seed);
    }

    public int Choices => _choices;
    public int Explorations => _explorations;
    public int Contexts => _contexts;

    /// <summary>Etichetta leggibile del contesto di volatilità implicato.</summary>
    public static string ContextLabel(int context) => context switch
    {
        0 => "vol bassa",
        1 => "vol media",
        2 => "vol alta",
        _ => "n/d"
    };

    /// <summary>Gli stati appresi (contesti × 3 preset), con il belief atteso e l'intervallo
    /// credibile 95% per ogni braccio.</summary>
    public IReadOnlyList<BanditArm> Arms()
    {
        var list = new List<BanditArm>(_contexts * 3);
        for (int c = 0; c < _contexts; c++)
        {
            // Preset col belief atteso più alto per questo contesto: BestInContext. È ciò che il
            // bandit proporrebbe a questo contesto di volatilità senza esplorare.
            var means = new[] { _alpha[c, 0] / (_alpha[c, 0] + _beta[c, 0]), _alpha[c, 1] / (_alpha[c, 1] + _beta[c, 1]), _alpha[c, 2] / (_alpha[c, 2] + _beta[c, 2]) };
            // ArgMax keeps the lowest index on ties, so with no data all means are 0.5 and arm 0
            // wins the tie.
            int argmax = ArgMax(means);
            for (int p = 0; p < 3; p++)
            {
                double a = _alpha[c, p], b = _beta[c, p];
                // Counts are recovered by removing the Beta(1,1) prior; rounding and the floor at
                // zero cover fractional or smaller values read from JSON.
                int wins = (int)Math.Round(Math.Max(0, a - 1));
                int losses = (int)Math.Round(Math.Max(0, b - 1));
                int pulls = wins + losses;
                // BestInContext also needs recorded outcomes, so an untouched arm never leads even
                // when it wins the tie.
                list.Add(new BanditArm(c, ContextLabel(c), ((PresetName)p).ToString(),
                    a, b, wins, losses, pulls,
                    means[p],
                    BetaDistribution.Quantile(0.025, a, b),
                    BetaDistribution.Quantile(0.975, a, b),
                    BestInContext: p == argmax && pulls > 0));
            }
        }
        return list;
    }

    /// <summary>Snapshot leggibile dello stato del bandit per la scheda; <paramref name="currentPreset"/> è ciò che sta girando adesso.</summary>
    public BanditSummary Summarize(string currentPreset, BanditProposal? lastProposal, bool rewardsSuspect)
        => new(Contexts: _contexts,
               ExplorationCap: ExplorationCap,
               Choices: _choices,
               Explorations: _explorations,
               ExplorationShare: _choices > 0 ? (double)_explorations / _choices : double.NaN,
               CurrentPreset: currentPreset,
               Applied: false, // impostato dal chiamante
               RewardsSuspect: rewardsSuspect,
               Arms: Arms(),
               LastProposal: lastProposal);

    /// <summary>Sceglie il preset per il contesto dato (clampato); ritorna anche se la scelta è stata esplorativa.</summary>
    public (PresetName Preset, bool DriftExplored, double[] ExpectedPerArm) Propose(int context)
    {
        // Out-of-range contexts are clamped: -1 becomes 0, and 5 with three contexts becomes 2.
        context = Math.Clamp(context, 0, _contexts - 1);
        var expected = new double[3];
        for (int p = 0; p < 3; p++) expected[p] = _alpha[context, p] / (_alpha[context, p] + _beta[context, p]);
        // The test counts this choice as if it explored: with cap 0.1, 0 explorations in 9 choices
        // gives 1/10 = 0.1 and sampling is allowed, while 1 in 10 gives 2/11 ≈ 0.18 and it is not.
        bool allowExplore = _choices == 0 || (_explorations + 1.0) / (_choices + 1.0) <= ExplorationCap;
        int chosen = 0;
        if (allowExplore)
        {
            // Un campione grezzo per braccio, poi l'argmax — mai la Beta attesa direttamente.
            var draws = new double[3];
            for (int p = 0; p < 3; p++) draws[p] = SampleBeta(_alpha[context, p], _beta[context, p]);
            chosen = ArgMax(draws);
            // A draw that agrees with the expected-best arm is not an exploration, so the counter
            // stays and the returned flag is reset to false.
            if (chosen != ArgMax(expected)) _explorations++; else allowExplore = false;
        }
        else chosen = ArgMax(expected);
        _choices++;
        return ((PresetName)chosen, allowExplore, expected);
    }

    public void Reward(int context, PresetName preset, bool success)
    {
        context = Math.Clamp(context, 0, _contexts - 1);
        int p = (int)preset;
        // The preset is cast to an index without a range check, so it must be one of the three
        // presets.
        if (success) _alpha[context, p] += 1; else _beta[context, p] += 1;
    }

    /// <summary>Contesto di volatilità sulla storia dei sigma previsti (terzi); fallback: medio se storia corta.</summary>
    public static int VolatilityContext(double sigmaForecast, IReadOnlyList<double> history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // A non-finite forecast, or fewer than nine past forecasts, falls back to the middle
        // context.
        if (!double.IsFinite(sigmaForecast) || history.Count < 9) return 1;
        var h = history.Where(double.IsFinite).Order().ToArray();
        // The count is checked again after non-finite values are dropped.
        if (h.Length < 9) return 1;
        // Tertile cut points by index: with nine values t1 = h[3] and t2 = h[6], so a forecast
        // below h[3] is low, below h[6] is middle, and anything else is high.
        double t1 = h[h.Length / 3], t2 = h[2 * h.Length / 3];
        if (sigmaForecast < t1) return 0;
        if (sigmaForecast < t2) return 1;
        return 2;
    }

    private static int ArgMax(double[] v)
    {
        int best = 0;
        for (int i = 1; i < v.Length; i++) if (v[i] > v[best]) best = i;
        return best;
    }

    // Campionamento Beta dal rapporto di due campioni gamma (Marsaglia-Tsang) — interno, niente MathNet.
    private double SampleBeta(double a, double b)
    {
        double x = SampleGamma(a), y = SampleGamma(b);
        // If both gamma draws are zero the ratio is undefined, so the neutral 0.5 is returned.
        return x + y > 0 ? x / (x + y) : 0.5;
    }

    private double SampleGamma(double shape)
    {
        // Shapes below 1 draw from shape + 1 and scale by U^(1/shape), because the loop below
        // needs a shape of at least 1.
        if (shape < 1) return SampleGamma(shape + 1) * Math.Pow(_rng.NextDouble(), 1.0 / shape);
        // The Marsaglia-Tsang constants; a candidate with v ≤ 0 is discarded and redrawn.
        double d = shape - 1.0 / 3.0, c = 1.0 / Math.Sqrt(9.0 * d);
        while (true)
        {
            double x = Normal(), v = 1 + c * x;
            if (v <= 0) continue;
            v = v * v * v;
            double u = _rng.NextDouble();
            // The cheap squeeze test accepts most candidates, and the logarithmic test decides the
            // rest.
            if (u < 1 - 0.0331 * x * x * x * x || Math.Log(u) < 0.5 * x * x + d * (1 - v + Math.Log(v))) return d * v;
        }
    }

    private double Normal()
    {
        // Subtracting from 1 keeps u1 in (0, 1], so the logarithm stays finite.
        double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    public string Describe(int context)
    {
        context = Math.Clamp(context, 0, _contexts - 1);
        // Each preset shows successes over total outcomes, alpha - 1 over alpha + beta - 2; alpha
        // 4 and beta 3 read as 3/5.
        return string.Create(CultureInfo.InvariantCulture,
            $"contesto vol {context}: CONS {_alpha[context, 0] - 1:0}/{_alpha[context, 0] + _beta[context, 0] - 2:0}, MOD {_alpha[context, 1] - 1:0}/{_alpha[context, 1] + _beta[context, 1] - 2:0}, AGG {_alpha[context, 2] - 1:0}/{_alpha[context, 2] + _beta[context, 2] - 2:0}; {_choices} scelte, {_explorations} esplorative");
    }

    public string ToJson()
    {
        using var mem = new MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(mem, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("contexts", _contexts); w.WriteNumber("choices", _choices); w.WriteNumber("explorations", _explorations);
            w.WriteStartArray("arms");
            for (int c = 0; c < _contexts; c++)
                for (int p = 0; p < 3; p++)
                {
                    w.WriteStartObject();
                    w.WriteNumber("context", c); w.WriteNumber("arm", p);
                    w.WriteNumber("alpha", _alpha[c, p]); w.WriteNumber("beta", _beta[c, p]);
                    w.WriteEndObject();
                }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(mem.ToArray());
    }

    public static ThompsonBandit FromJson(string json, int seed = 42)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The JSON holds no seed and no ExplorationCap, so the generator restarts from the seed
        // argument and the cap keeps its default of 0.1.
        var b = new ThompsonBandit(root.GetProperty("contexts").GetInt32(), seed)
        {
            _choices = root.GetProperty("choices").GetInt32(),
            _explorations = root.GetProperty("explorations").GetInt32()
        };
        foreach (var arm in root.GetProperty("arms").EnumerateArray())
        {
            // Arms missing from the JSON keep the constructor's Beta(1,1) prior.
            int c = arm.GetProperty("context").GetInt32(), p = arm.GetProperty("arm").GetInt32();
            b._alpha[c, p] = arm.GetProperty("alpha").GetDouble();
            b._beta[c, p] = arm.GetProperty("beta").GetDouble();
        }
        return b;
    }
}
