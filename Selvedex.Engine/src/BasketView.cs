using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Engine.Baskets;

namespace Selvedex.Engine;

/// <summary>
/// Riga di un paniere per la UI: nome, coppie, stato, decisione committata, valutazione attuale,
/// mediane di spread per coppia, markup TP, consegne recenti e posizione aperta.
/// <para>Espone anche la decisione-script: <see cref="PMl"/>, le <see cref="MlFeatures"/>, lo stato
/// della volatilità (<see cref="Vol"/>) e <c>PipA</c>/<c>PipB</c>/<c>TpPips</c> per la valutazione
/// spread-aware.</para>
/// </summary>
public sealed record BasketView
{
    /// <summary>Nome legacy ("EURPLN/EURHUF").</summary>
    public required string Name { get; init; }

    /// <summary>Coppia A nel nome canonico del basket ("EURJPY").</summary>
    public required string PairA { get; init; }

    /// <summary>Coppia B nel nome canonico del basket.</summary>
    public required string PairB { get; init; }

    /// <summary>Cross della feature ("PLNHUF", "EURJPY"...).</summary>
    public required string Cross { get; init; }

    /// <summary>
    /// `sign_B` della convenzione Model A (−1 = coppia A USD-quoted: feature = ratio; +1 = coppia B
    /// USD-quoted: feature = prod). Default difensivo a +1.
    /// </summary>
    public int SignB { get; init; } = 1;

    /// <summary>Le 4 valute del basket (canoniche).</summary>
    public IReadOnlyList<string> Currencies { get; init; } = Array.Empty<string>();

    /// <summary>Stato Flat/Open.</summary>
    public BasketState State { get; init; }

    /// <summary>Spunta di acquisto (basket.enabled).</summary>
    public bool Enabled { get; init; }

    /// <summary>Stato disponibile al gate (pari <see cref="CandidateView.Available"/>).</summary>
    public bool Available { get; init; } = true;

    /// <summary>Vuoto se disponibile; la ragione se non disponibile.</summary>
    public string DisabledReason { get; init; } = string.Empty;

    /// <summary>Scadenza della pausa runtime, solo diagnostica informativa.</summary>
    public DateTime? DisabledUntilUtc { get; init; }

    /// <summary>Motivazione in testo piano (pari <see cref="CandidateView.Intent"/>).</summary>
    public string Intent { get; init; } = string.Empty;

    /// <summary>Ultima consegna del basket.</summary>
    public DecisionView? LastDecision { get; init; }

    /// <summary>Valutazione live dalle quote in cache.</summary>
    public BasketEvaluation Evaluation { get; init; } = new();

    /// <summary>Feature di contesto del cross corrente; <c>Unknown</c> se non disponibili.</summary>
    public BasketContextFeatures Features { get; init; } = BasketContextFeatures.Unknown;

    /// <summary>
    /// p̂ML dalla decisione-script: <c>NaN</c> se non disponibile (paniere conservativo o decisione
    /// senza features).
    /// </summary>
    public double PMl { get; init; } = double.NaN;

    /// <summary><c>true</c> = ML-attivo; <c>false</c> = conservativo.</summary>
    public bool MlActive { get; init; }

    /// <summary>Snapshot della feature vector passata alla decision-script. Vuoto se non disponibile.</summary>
    public IReadOnlyList<double> MlFeatures { get; init; } = Array.Empty<double>();

    /// <summary>Stato della finestra di volatilità del cross.</summary>
    public VolStats Vol { get; init; } = VolStats.Empty;

    /// <summary>Mediana dello spread della coppia A; <c>NaN</c> se la finestra è vuota.</summary>
    public double SpreadMedianA { get; init; } = double.NaN;

    /// <summary>Mediana dello spread della coppia B; <c>NaN</c> se vuota.</summary>
    public double SpreadMedianB { get; init; } = double.NaN;

    /// <summary>pip della coppia A; default 0.0001.</summary>
    public double PipA { get; init; } = 0.0001;

    /// <summary>pip(B) come PipA per la coppia B.</summary>
    public double PipB { get; init; } = 0.0001;

    /// <summary>Markup TP del basket in pip; <c>NaN</c> se non disponibile.</summary>
    public double TpPips { get; init; } = double.NaN;

    /// <summary>Gambe correnti, oppure <c>null</c> se flat.</summary>
    public PositionView? Position { get; init; }

    /// <summary>Gamba A di un paired trade in corso, tra l'apertura della A e quella della B.</summary>
    public PendingView? Pending { get; init; }

    /// <summary>Ultime consegne non-taken consecutive del basket.</summary>
    public IReadOnlyList<RecentDecision> Recent { get; init; } = Array.Empty<RecentDecision>();
    /// <summary><c>true</c> se c'è una posizione aperta (<see cref="Position"/> non nulla).</summary>
    public bool IsOpen => Position is not null;

    /// <summary>Gambe correnti al broker: 2 (+2 per aggiunta) con posizione aperta; 1 se è pendente
    /// solo la gamba A; 0 flat.</summary>
    public int OpenLegs => Position is { } p ? 2 + 2 * p.Adds
                         : (Pending?.HasLegA == true ? 1 : 0);
}
