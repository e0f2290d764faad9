/*
 * Parses the strategy settings file and keeps the result keyed on the file's last-write time and
 * length, so repeated calls cost only a file stat until the file changes. Current takes that
 * stamp, then under the lock either returns the held configuration or parses again. A missing file
 * yields the embedded factory JSON, and a file that fails to read or parse keeps the previous
 * configuration. Problem reports the outcome of the latest parse, and Invalidate drops the held
 * entry so the next Current parses regardless of the stamp.
 */
namespace Selvedex.Engine.Settings;

using Selvedex.Core.Baskets;

/// <summary>The strategy cache: the parsed file is kept and re-used while its (last write, length) pair is unchanged. A missing
/// file resolves to the factory configuration. An unreadable file falls back to the last configuration this process held, or to
/// the factory one. Thread-safe.</summary>
public sealed class StrategyCache
{
    /// <summary>
    /// Factory configuration as JSON text, parsed through the same ParseText path as a file. It is
    /// used when the file is absent, and when the file is broken and nothing has been held yet. It
    /// is parsed afresh each time it is needed, and the result is then held in _cached like any
    /// other.
    /// </summary>
    private const string FactoryText = """
{
  "_comment": "Selvedex — strategia Correlation Baskets su eToro. Cinque basket di due coppie forex correlate: si entra quando il cross sintetico diverge (z-score), si esce quando converge o al take-profit di basket in pip; lo stop di basket è obbligatorio. Ogni chiave con '_' davanti è documentazione.",

  "_preset": "Conservative | Moderate | Aggressive. Fissa zIn, riskPerBasketPct, maxBaskets, tpPips, maxAdds, zStop. Si sceglie in Impostazioni ▸ Strategia e il bot lo applica subito ai basket nuovi: quelli già aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Le chiavi omonime qui sotto, se presenti, sovrascrivono il preset.",
  "preset": "Moderate",

  "_signalMode": "ZScoreSynthetic (default, |z| >= zIn sul cross sintetico) oppure PipDivergence (fedele all'interfaccia Titany: divergenza in pip dall'ancora, dIn).",
  "signalMode": "ZScoreSynthetic",
  "_exitMode": "First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip lordi; ZReturn = solo |z| <= zOut.",
  "exitMode": "First",
  "_averagingMode": "Off | AddOnce | Grid. Off di fabbrica; AddOnce ammette una sola aggiunta per basket, Grid fino a maxAdds. Moltiplicatore di lotto sempre 1,0 (niente martingala).",
  "averagingMode": "Off",
  "tpMode": "Pips",
  "_sameCrossPolicy": "I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size.",
  "sameCrossPolicy": "Exclusive",
  "preferDirectCross": false,

  "_indicatori": "Correlazione di Pearson rolling dei rendimenti M15 su window (ρ_W) e windowShort (ρ_20); z-score del cross sintetico su window; half-life OLS ricalcolata ogni halfLifeRecalcHours.",
  "window": 100,
  "windowShort": 20,
  "rhoMin": 0.60,
  "rhoShortMin": 0.40,
  "halfLifeMinBars": 4,
  "halfLifeMaxBars": 96,
  "halfLifeRecalcHours": 4,
  "atrPeriod": 14,
  "ewmaSpan": 100,
  "trendPeriod": 14,

  "zOut": 0.25,
  "dIn": 15,
  "anchorBars": 32,
  "gridStepZ": 0.75,
  "lotMultiplier": 1.0,

  "_uscite": "Stop di basket: |z| >= zStop, oppure perdita netta >= maxLossPerBasketPct dell'equity, oppure |ρ_20| < rhoBreak per rhoBreakBars barre, oppure maxHoldingBars barre (96 = 24 h).",
  "maxLossPerBasketPct": 1.5,
  "rhoBreak": 0.20,
  "rhoBreakBars": 8,
  "maxHoldingBars": 96,
  "tpAtrMultiple": 1.0,

  "_costGate": "Costo = spread_A + spread_B (in pip-equivalenti di A) + markup e commissioni dell'API + overnight stimato per maxHoldingBars. Entrata solo se TP >= costMultiple × costo e ogni spread <= spreadMedianMultiple × la sua mediana delle ultime 24 h; spread oltre spreadAnomalyMultiple × mediana = chiusura forzata.",
  "costMultiple": 3,
  "spreadMedianMultiple": 2,
  "spreadAnomalyMultiple": 3,
  "slippagePipsPerLeg": 0.3,
  "overnightPipsPerDay": 0.3,

  "_calendario": "Nessuna entrata nei blackoutBeforeMin minuti prima e blackoutAfterMin dopo un evento ad alto impatto sulle valute del basket; niente entrate dal venerdì fridayCutoffUtcHour UTC alla riapertura né nei primi openDelayMinutes dopo l'apertura settimanale; sessions = fasce orarie UTC ammesse (vuoto = sempre).",
  "blackoutBeforeMin": 45,
  "blackoutAfterMin": 30,
  "fridayCutoffUtcHour": 20,
  "openDelayMinutes": 30,
  "sessions": [],

  "_sizing": "Lotto B = lotto A × (ATR_A × pipValue_A) / (ATR_B × pipValue_B); lotto A tale che la perdita allo stop valga riskPerBasketPct dell'equity; leva effettiva <= maxEffectiveLeverage sul nozionale complessivo; orderLeverage è la leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30).",
  "maxEffectiveLeverage": 10,
  "orderLeverage": 10,
  "_volScale": "zIn effettivo = zIn × clamp(σ_prevista / σ_media_30g, volScaleMin, volScaleMax).",
  "volScaleMin": 0.8,
  "volScaleMax": 1.5,
  "volAverageDays": 30,
  "mlMinProbability": 0.55,

  "_sicurezza": "equityStopPct: perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca (reset manuale con motivazione). dailyLossPct: perdita giornaliera oltre la quale niente nuove entrate fino alle 00:00 UTC, anche se poi l'equity recupera.",
  "equityStopPct": 9,
  "dailyLossPct": 3,
  "legTimeoutSec": 5,
  "clockSkewMaxSeconds": 5,

  "_risk": "Margine (5.0, §10). La size di un basket è il minimo fra la size a rischio e quella a margine. maxMarginUsePct: margine totale impegnato dopo l'apertura, in % dell'equity. maxMarginPerBasketPct: margine delle due gambe di un basket, in % dell'equity. marginBufferPct: il disponibile deve superare il margine richiesto di questa percentuale prima di inviare A e, ricontrollato, prima di inviare B (altrimenti A viene richiusa). closeForeignOnKill: il kill-switch chiude anche le posizioni non aperte dal bot (Telegram /kill, file STOP); nel dialogo del kill-switch è solo la scelta di partenza della casella. marginCallBlockRatio / marginCallCloseRatio: sotto equity/margine usato = 1,5 niente entrate; sotto 1,2 si chiude il basket con il P&L peggiore.",
  "risk": {
    "maxMarginUsePct": 40,
    "maxMarginPerBasketPct": 12,
    "marginBufferPct": 25,
    "closeForeignOnKill": false,
    "marginCallBlockRatio": 1.5,
    "marginCallCloseRatio": 1.2
  },

  "_recovery": "Recupero dopo inattività (5.0, §6). Il bot scrive data/state/heartbeat.json ogni heartbeatSeconds; se all'avvio o fra due cicli passano più di thresholdMinutes (riavvio, sospensione del PC, aggiornamento, container fermo) blocca le entrate, risolve gli ordini senza esito, riconcilia, riscalda le serie con le barre perse e rivaluta ogni basket aperto come a una chiusura di barra ordinaria (chiudi o tieni; le orfane si chiudono, le esterne si riportano); scrive reports/recupero_<run_id>.csv e riapre le entrate dopo warmupMinutes di quotazioni. A mercato chiuso aspetta la riapertura.",
  "recovery": {
    "thresholdMinutes": 10,
    "warmupMinutes": 15,
    "heartbeatSeconds": 30
  },

  "_learning": "Apprendimento (ADR-0006). Di fabbrica tutto spento: restano il ledger, le tabelle di calibrazione, la previsione di volatilità e la logistica in ombra (p_ML nel ledger, mai un cancello). enabled = true riaccende il ciclo settimanale (weeklyCycle) e il challenger MLP (challenger) solo dopo il criterio di riattivazione di docs/ML_AND_LEARNING.md: almeno 300 basket chiusi in Demo e P&L netto forward >= 0 sulla pre-registrazione. Il bandit propone soltanto, non applica mai il preset.",
  "learning": {
    "enabled": false,
    "weeklyCycle": false,
    "challenger": false
  },

  "_baskets": "I cinque basket della specifica. Il cross sintetico e il verso delle gambe sono derivati dai codici delle valute, non configurati.",
  "baskets": [
    { "a": "EURUSD", "b": "USDCHF", "enabled": true, "note": "cross sintetico EURCHF" },
    { "a": "AUDUSD", "b": "USDCAD", "enabled": true, "note": "cross sintetico AUDCAD" },
    { "a": "NZDUSD", "b": "EURNZD", "enabled": true, "note": "cross sintetico EURUSD: replica EURUSD pagando due spread" },
    { "a": "USDCAD", "b": "EURUSD", "enabled": true, "note": "cross sintetico EURCAD (stessa esposizione del basket 5)" },
    { "a": "EURAUD", "b": "AUDCAD", "enabled": true, "note": "cross sintetico EURCAD (stessa esposizione del basket 4)" }
  ]
}
""";

    /// <summary>
    /// Guards both _cached and _problem so readers never see a configuration paired with another
    /// load's message; Stamp runs outside it.
    /// </summary>
    readonly System.Threading.Lock _gate = new();
    (DateTime Time, long Length, BasketStrategyConfig Config)? _cached;
    /// <summary>
    /// Holds an Italian message after a missing or broken file, and the empty string after a clean
    /// load; it stays set while a broken stamp is served from the cache.
    /// </summary>
    string _problem = string.Empty;

    /// <summary>The file the cache watches.</summary>
    public string Path { get; }

    /// <summary>What went wrong with the last load, or "" when the last load went well.</summary>
    public string Problem
    { get { using var _ = _gate.EnterScope(); return _problem; } }

    /// <summary>Creates the cache on a file; nothing is read until the first call.</summary>
    public StrategyCache(string path)
    { Path = path; _problem = string.Empty; }

    /// <summary>The strategy on disk, re-read only when it changed; the factory configuration when the file is missing;
    /// the last one held (or the factory one) when the file is broken.</summary>
    public BasketStrategyConfig Current()
    {
        // The stamp is taken before parsing. If the file changes between this stat and the read,
        // the new content is stored under the older stamp. The next call then sees a different
        // stamp and parses again, so a change is never lost.
        var (time, length) = Stamp();
        using var scope = _gate.EnterScope();
        // A hit needs both values to match. A file rewritten to the same length but with a new
        // write time is parsed again. A missing file always stamps as (MinValue, -1), so repeated
        // calls while it is absent return the held factory configuration without reparsing.
        if (_cached is { } hit && hit.Time == time && hit.Length == length) return hit.Config;
        BasketStrategyConfig config;
        try
        {
            // A negative length is the sentinel Stamp returns for an absent or unreachable file;
            // it selects the factory text instead of reading Path.
            config = length < 0 ? BasketStrategyConfig.ParseText(FactoryText,
                    out _) : BasketStrategyConfig.Load(Path, out _);
            // Only a successful load clears the message; any exception outside the filter
            // propagates and leaves _cached and _problem as they were.
            _problem = length < 0 ? $"{Path} non esiste: valori di fabbrica" : string.Empty;
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException
                                      or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // The message names strategy.json regardless of the actual Path.
            _problem = $"strategy.json non leggibile: {e.Message}";
            // Falls back to whatever was held before, which may itself be a factory or an earlier
            // fallback configuration. Only with nothing held is the factory text parsed.
            config = _cached?.Config ?? BasketStrategyConfig.ParseText(FactoryText, out _);
        }
        // Even a fallback result is stored under the current stamp. A broken file is therefore not
        // parsed again on every call, only once its write time or length changes or Invalidate is
        // called.
        _cached = (time, length, config);
        return config;
    }

    /// <summary>Forget whatever was read; the next call parses the file again.</summary>
    public void Invalidate()
    { using var _ = _gate.EnterScope(); _cached = null; }

    /// <summary>
    /// Returns the file's UTC last-write time and length, or (DateTime.MinValue, -1) when it does
    /// not exist or cannot be inspected.
    /// </summary>
    private (DateTime Time, long Length) Stamp()
    {
        try
        {
            var info = new FileInfo(Path);
            // Length is never negative for an existing file, so -1 reliably marks absence to
            // Current.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        { return (DateTime.MinValue, -1); }
    }
}
