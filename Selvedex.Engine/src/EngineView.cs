using System;
using System.Collections.Generic;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Baskets;

namespace Selvedex.Engine;

/// <summary>
/// Vista immutabile dell’intero agente, pubblicata dal loop ad ogni tick attraverso
/// <see cref="EngineState"/>. Alimenta le colonne della TUI e le denominazioni del
/// terminale.
/// </summary>
public sealed record EngineView
{
    /// <summary>Quando il loop ha pubblicato questa vista (UTC).</summary>
    public required DateTime PublishedUtc { get; init; }

    /// <summary>Il tick che l’ha prodotta (UTC).</summary>
    public required DateTime TickUtc { get; init; }

    /// <summary>Avvio della run (UTC) — il contatore di tempo "ON LINE".</summary>
    public required DateTime StartedUtc { get; init; }

    /// <summary>Identificativo della run.</summary>
    public required string RunId { get; init; }

    /// <summary>Hash della strategia in uso.</summary>
    public required string StrategyHash { get; init; }

    /// <summary>Preset in uso (denominazione sotto).</summary>
    public required PresetName Preset { get; init; }

    /// <summary>Modalità di esecuzione (denominazione e conto sotto).</summary>
    public required ExecutionMode Mode { get; init; }

    /// <summary>Alias API dell’endpoint sotto esame.</summary>
    public string Endpoint { get; init; } = string.Empty;

    /// <summary>Politica di ritiro (denominazione del tasto H).</summary>
    public OrphanPolicy OrphanPolicy { get; init; }

    /// <summary>Percorso relativo del lock di istanza.</summary>
    public string InstanceLock { get; init; } = string.Empty;

    /// <summary>Ultimo battito del lock (UTC) — il contatore di tempo "HRT".</summary>
    public DateTime HeartbeatUtc { get; init; }

    /// <summary>Secondi prima che il lock sia considerato stantio.</summary>
    public int HeartbeatSeconds { get; init; }

    /// <summary>True finché una riconciliazione fidata non è riuscita.</summary>
    public bool RecoveryPending { get; init; }

    /// <summary>Causa del blocco di ripristino.</summary>
    public string? RecoveryCause { get; init; } = string.Empty;

    /// <summary>Comprensione della mappa API.</summary>
    public required ApiView Api { get; init; }

    /// <summary>Lo stato dei capitali della modalità attiva (pannello POOL ECONOMICS).</summary>
    public required FundsView Funds { get; init; }

    /// <summary>I controlli di sicurezza istituzionali.</summary>
    public required AlarmsView Alarms { get; init; }

    /// <summary>Le soglie di rischio; <see cref="ThresholdsView.Unset"/> finché la
    /// famiglia non è impostata.</summary>
    public required ThresholdsView Thresholds { get; init; }

    /// <summary>Conteggi osservati della run corrente (cruscotto PORTFOLIO EXPOSURE).</summary>
    public int OpenBaskets { get; init; }

    /// <summary>Pacchetti in attesa di riscontro.</summary>
    public int PendingBaskets { get; init; }

    /// <summary>Ordini di testa pendenti.</summary>
    public int PendingOrders { get; init; }

    /// <summary>Gambe orfane ancora presenti in libro.</summary>
    public int OrphanLegs { get; init; }

    /// <summary>Posizioni del conto non iscritte al motore.</summary>
    public int ForeignPositions { get; init; }

    /// <summary>
    /// I cesti divulgati per la griglia — solo quelli che l'operatore può ancora vedere
    /// muoversi: aperti, in attesa di credito o di chiusura, e in riconciliazione manuale.
    /// </summary>
    public IReadOnlyList<BasketView> Baskets { get; init; } = Array.Empty<BasketView>();

    /// <summary>Quotazioni viste nell’ultimo tick (popolano la griglia al crescere).</summary>
    public IReadOnlyList<QuoteView> Quotes { get; init; } = Array.Empty<QuoteView>();

    /// <summary>Tassi del conto visti nell’ultimo tick (popolano la strip FX LIVE).</summary>
    public IReadOnlyList<FxView> Fx { get; init; } = Array.Empty<FxView>();

    /// <summary>Gli strumenti in possesso al conto — il riassunto e la tabella. Gli ordini
    /// pendenti si contano a parte (<see cref="PendingOrders"/> e
    /// <see cref="PendingOrderList"/>).</summary>
    public PositionsView Positions { get; init; } = PositionsView.Empty;

    /// <summary>
    /// Gli ordini di testa ancora aperti presso il conto — il repertorio degli ordini, in
    /// tabella.
    /// </summary>
    public IReadOnlyList<PendingOrderView> PendingOrderList { get; init; } = Array.Empty<PendingOrderView>();

    /// <summary>Lo stato della lezione per l’Audit Log (LEARNING SYSTEM).</summary>
    public LearningHeadline Learning { get; init; } = LearningHeadline.Unknown;

    /// <summary>Righe grezze del Learning System (<c>LEARNING SYSTEM/*.md</c>).</summary>
    public string LearningText { get; init; } = string.Empty;

    /// <summary>Righe grezze del Bandito 10 feature (<c>BANDIT_10F*.md</c>).</summary>
    public string BanditText { get; init; } = string.Empty;

    /// <summary>Conto di negoziazione della modalità attiva (per le note di pagina).</summary>
    public string Account => Mode.Account();
}
