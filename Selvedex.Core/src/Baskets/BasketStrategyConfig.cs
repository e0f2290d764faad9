/*
 * Turns a strategy JSON text into a mutable settings object, checks it, merges it with an
 * aggressiveness preset, fingerprints it and copies a newer version into a live instance. Load and
 * ParseText both go through Parse, which starts from the property defaults and overwrites only the
 * keys it recognises. Parse records soft problems as warning strings and throws only on values it
 * cannot use. Range checks are separate: Validate has to run afterwards, and it also upper-cases
 * the basket symbols in place. Effective serves Validate, Canonical and callers alike, so every
 * preset-dependent number follows the same override rules, and Hash condenses Canonical into a
 * short hex id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvedex.Core.Baskets
{
    /// <summary>
    /// La configurazione della strategia multi-basket (config/strategy.json). È l'unica fonte dei parametri per la
    /// ricerca, il backtest e il bot. Le chiavi che iniziano con '_' sono documentazione.
    /// </summary>
    public sealed class BasketStrategyConfig
    {
        /// <summary>
        /// Both loaders use these options: comments in the file are skipped and a trailing comma
        /// after the last member or item is accepted. A hand-edited strategy.json with // notes or
        /// a dangling comma therefore still parses instead of throwing JsonException.
        /// </summary>
        private static readonly JsonDocumentOptions ParseOptions = new()
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        // ------------------------------------------------------------------ DEFAULT FILE

        /// <summary>Il file config/strategy.json di default (cinque basket).</summary>
        public const string DefaultJson = """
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

        // ------------------------------------------------------------------ PRESET

        /// <summary>Preset di aggressività attivo; gli override sotto hanno la precedenza.</summary>
        public PresetName Preset { get; set; } = PresetName.Moderate;

        // ------------------------------------------------------------------ MODALITÀ

        /// <summary>Modalità di segnale attiva.</summary>
        public SignalMode SignalMode { get; set; } = SignalMode.ZScoreSynthetic;

        /// <summary>Modalità di uscita.</summary>
        public ExitMode ExitMode { get; set; } = ExitMode.First;

        /// <summary>Politica di mediatura; di fabbrica spenta.</summary>
        public AveragingMode AveragingMode { get; set; } = AveragingMode.Off;

        /// <summary>Take-profit in pip o in multipli di ATR.</summary>
        public TpMode TpMode { get; set; } = TpMode.Pips;

        /// <summary>Coesistenza sugli stessi simboli incrociati.</summary>
        public SameCrossPolicy SameCrossPolicy { get; set; } = SameCrossPolicy.Exclusive;

        /// <summary>Preferisci eseguire il cross diretto invece di due gambe sintetiche.</summary>
        public bool PreferDirectCross { get; set; } = false;

        /// <summary>Inverte il segnale; vale solo per la ricerca, il bot lo ignora.</summary>
        public bool InvertSignal { get; set; }

        // ------------------------------------------------------------------ INDICATORI

        /// <summary>Finestra principale W della correlazione e dello z-score, in barre M15.</summary>
        public int Window { get; set; } = 100;

        /// <summary>Finestra breve per il rexit della correlazione.</summary>
        public int WindowShort { get; set; } = 20;

        /// <summary>Soglia minima di correlazione di Pearson nella finestra principale.</summary>
        public double RhoMin { get; set; } = 0.60;

        /// <summary>Soglia minima sulla finestra breve.</summary>
        public double RhoShortMin { get; set; } = 0.40;

        /// <summary>Half-life minima accettata dell'OU, in barre M15.</summary>
        public double HalfLifeMinBars { get; set; } = 4.0;

        /// <summary>Half-life massima accettata dell'OU, in barre M15.</summary>
        public double HalfLifeMaxBars { get; set; } = 96.0;

        /// <summary>Ogni quante ore si ricalcola l'half-life OLS.</summary>
        public int HalfLifeRecalcHours { get; set; } = 4;

        /// <summary>Periodo dell'ATR.</summary>
        public int AtrPeriod { get; set; } = 14;

        /// <summary>Span dell'EWMA di volatilità σ².</summary>
        public int EwmaSpan { get; set; } = 100;

        /// <summary>Periodo della MA di regime.</summary>
        public int TrendPeriod { get; set; } = 14;

        // ------------------------------------------------------------------ SEGNALE

        /// <summary>Rientro per chiudere su z.</summary>
        public double ZOut { get; set; } = 0.25;

        /// <summary>Distanza minima dal prezzo di ancora per le modalità PIP del segnale, in pip.</summary>
        public double DIn { get; set; } = 15.0;

        /// <summary>Ancora = media del prezzo sintetico degli ultimi N barre.</summary>
        public int AnchorBars { get; set; } = 32;

        /// <summary>Step di z per la mediatura a griglia.</summary>
        public double GridStepZ { get; set; } = 0.75;

        /// <summary>Moltiplicatore di lotto delle aggiunte (1,0 di fabbrica: niente martingala).</summary>
        public double LotMultiplier { get; set; } = 1.0;

        // ------------------------------------------------------------------ USCITE

        /// <summary>Perdita massima di un basket sull'equity, in %.</summary>
        public double MaxLossPerBasketPct { get; set; } = 1.5;

        /// <summary>Soglia sul ρ_20 sotto cui il legame si considera rotto.</summary>
        public double RhoBreak { get; set; } = 0.20;

        /// <summary>Barre consecutive sotto rhoBreak prima dello stop di correlazione.</summary>
        public int RhoBreakBars { get; set; } = 8;

        /// <summary>Tempo massimo del basket, in barre (96 = 24 h).</summary>
        public int MaxHoldingBars { get; set; } = 96;

        /// <summary>Take-profit in multipli di ATR se tpMode = AtrMultiple.</summary>
        public double TpAtrMultiple { get; set; } = 1.0;

        // ------------------------------------------------------------------ COSTO

        /// <summary>Il TP atteso deve valere almeno questo multiplo del costo.</summary>
        public double CostMultiple { get; set; } = 3.0;

        /// <summary>Uno spread attuale maggiore di questo multiplo della propria mediana blocca l'entrata.</summary>
        public double SpreadMedianMultiple { get; set; } = 2.0;

        /// <summary>Spread oltre questo multiplo della mediana = anomalia: i basket aperti su quel simbolo vengono chiusi.</summary>
        public double SpreadAnomalyMultiple { get; set; } = 3.0;

        /// <summary>Slippage stimato per gamba, in pip.</summary>
        public double SlippagePipsPerLeg { get; set; } = 0.3;

        /// <summary>Overnight stimato per notte di basket, in pip.</summary>
        public double OvernightPipsPerDay { get; set; } = 0.3;

        // ------------------------------------------------------------------ CALENDARIO

        /// <summary>Blackout prima degli eventi ad alto impatto, in minuti.</summary>
        public int BlackoutBeforeMin { get; set; } = 45;

        /// <summary>Blackout dopo gli eventi ad alto impatto, in minuti.</summary>
        public int BlackoutAfterMin { get; set; } = 30;

        /// <summary>Ora UTC del venerdì oltre cui non si aprono nuovi basket.</summary>
        public int FridayCutoffUtcHour { get; set; } = 20;

        /// <summary>Minuti dopo la riapertura settimanale in cui non si aprono nuovi basket.</summary>
        public int OpenDelayMinutes { get; set; } = 30;

        /// <summary>Fasce orarie UTC in cui si possono aprire nuovi basket; vuoto = sempre.</summary>
        public List<(int From, int To)> Sessions { get; set; } = new();

        // ------------------------------------------------------------------ SIZING

        /// <summary>Leva massima del basket sul nozionale complessivo.</summary>
        public double MaxEffectiveLeverage { get; set; } = 10.0;

        /// <summary>Leva dichiarata a eToro per ogni gamba (ordini con leva esplicita, 1, 2, 5, 10, 20, 30).</summary>
        public int OrderLeverage { get; set; } = 10;

        /// <summary>Taglio minimo del fattore di scala su zIn.</summary>
        public double VolScaleMin { get; set; } = 0.8;

        /// <summary>Taglio massimo del fattore di scala su zIn.</summary>
        public double VolScaleMax { get; set; } = 1.5;

        /// <summary>Finestra di giorni per la σ media del fattore di scala.</summary>
        public int VolAverageDays { get; set; } = 30;

        /// <summary>Probabilità minima per il filtro ML; con il filtro attivo serve un τ approvato in validazione.</summary>
        public double MlMinProbability { get; set; } = 0.55;

        // ------------------------------------------------------------------ SICUREZZA

        /// <summary>Perdita dal picco di equity oltre la quale il bot chiude tutto e si blocca.</summary>
        public double EquityStopPct { get; set; } = 9.0;

        /// <summary>Perdita giornaliera oltre la quale i nuovi basket sono sospesi fino alle 00:00 UTC.</summary>
        public double DailyLossPct { get; set; } = 3.0;

        /// <summary>Timeout di ogni ordine di gamba, in secondi.</summary>
        public int LegTimeoutSec { get; set; } = 5;

        /// <summary>Scarto massimo di orologio consentito, in secondi.</summary>
        public int ClockSkewMaxSeconds { get; set; } = 5;

        /// <summary>Recupero dopo inattività.</summary>
        public RecoveryOptions Recovery { get; set; } = new();

        /// <summary>Limiti di rischio/margine.</summary>
        public RiskOptions Risk { get; set; } = new();

        /// <summary>Apprendimento opt-in: di fabbrica tutto spento.</summary>
        public LearningOptions Learning { get; set; } = new();

        // ------------------------------------------------------------------ OVERRIDE PRESET

        /// <summary>Quando presente sovrascrive il valore del preset; di fabbrica non c'è.</summary>
        public double ZInOverride { get; set; } = double.NaN;
        /// <summary>Override del rischio per basket; di fabbrica non c'è.</summary>
        public double RiskPerBasketPctOverride { get; set; } = double.NaN;
        /// <summary>Override dei basket massimi aperti insieme; di fabbrica non c'è.</summary>
        public int MaxBasketsOverride { get; set; } = 0;
        /// <summary>Override del take-profit in pip; di fabbrica non c'è.</summary>
        public double TpPipsOverride { get; set; } = double.NaN;
        /// <summary>Override delle mediature ammesse per basket; di fabbrica non c'è.</summary>
        public int MaxAddsOverride { get; set; } = -1;
        /// <summary>Override dello z-stop; di fabbrica non c'è.</summary>
        public double ZStopOverride { get; set; } = double.NaN;

        // ------------------------------------------------------------------ BASKET

        /// <summary>I basket; la lista predefinita sono i cinque della specifica.</summary>
        public List<BasketDefinition> Baskets { get; set; } = DefaultBaskets();

        /// <summary>
        /// I valori effettivi del preset attivo, con gli eventuali override del file
        /// (NaN o 0/-1 significano "usa il preset"). Il preset si può sostituire senza
        /// toccare questo oggetto.
        /// </summary>
        public BasketPreset Effective(PresetName? preset = null)
        {
            // A null argument means the instance's own Preset, while passing a name lets a caller
            // preview another preset without changing the object. The overrides are then applied
            // to the copy made by with, so the value returned by BasketPresets.Get is not
            // modified.
            BasketPreset p = BasketPresets.Get(preset ?? Preset);
            // Each override has its own marker for "absent": NaN for the doubles, 0 or below for
            // MaxBaskets and below 0 for MaxAdds. So maxAdds 0 really forbids adds, while
            // maxBaskets 0 falls back to the preset. With MaxBasketsOverride 3 and MaxAddsOverride
            // -1, the result takes MaxBaskets 3 and the preset's own MaxAdds.
            return p with
            {
                ZIn = double.IsNaN(ZInOverride) ? p.ZIn : ZInOverride,
                RiskPerBasketPct = double.IsNaN(RiskPerBasketPctOverride) ? p.RiskPerBasketPct : RiskPerBasketPctOverride,
                MaxBaskets = MaxBasketsOverride > 0 ? MaxBasketsOverride : p.MaxBaskets,
                TpPips = double.IsNaN(TpPipsOverride) ? p.TpPips : TpPipsOverride,
                MaxAdds = MaxAddsOverride >= 0 ? MaxAddsOverride : p.MaxAdds,
                ZStop = double.IsNaN(ZStopOverride) ? p.ZStop : ZStopOverride,
            };
        }

        /// <summary>
        /// True quando la struttura (cross diretto e simboli dei basket) coincide con
        /// quella dell'istanza in esecuzione: si usa per la validazione a caldo del cambio
        /// preset (Impostazioni ▸ Strategia ▸ Salva).
        /// </summary>
        public bool SameStructure(BasketStrategyConfig other)
        {
            // Only PreferDirectCross and the ordered basket legs are compared. Thresholds, modes,
            // preset and enabled flags may all differ and the structure still counts as the same.
            ArgumentNullException.ThrowIfNull(other);
            return PreferDirectCross == other.PreferDirectCross && SameBaskets(other);
        }

        /// <summary>
        /// Compares leg symbols position by position, ignoring case, so 'eurusd/usdchf' matches
        /// 'EURUSD/USDCHF', but the same two baskets listed in swapped order do not match. Enabled
        /// and Note are not looked at, which is why CopyFrom can keep the existing basket objects
        /// and refresh only those two fields.
        /// </summary>
        private bool SameBaskets(BasketStrategyConfig other)
        {
            // A different count ends the check at once; it also guarantees that the indexed loop
            // below never reads past the end of other.Baskets.
            if (Baskets.Count != other.Baskets.Count) return false;
            for (int i = 0; i < Baskets.Count; i++)
            {
                if (!Baskets[i].A.Equals(other.Baskets[i].A, StringComparison.OrdinalIgnoreCase)
                    || !Baskets[i].B.Equals(other.Baskets[i].B, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Aggiorna l'oggetto attivo a caldo con i valori del file ora salvato:
        /// preset, modalità, soglie di segnale/uscita, costi, sessioni, rischio, recupero,
        /// apprendimento e basket. Se i basket hanno la stessa struttura ne aggiorna solo
        /// presenza e note, altrimenti li sostituisce con copie di quelli nuovi.
        /// </summary>
        public void CopyFrom(BasketStrategyConfig source)
        {
            // An instance copied onto itself returns at once, since every assignment below would
            // only assign a value to itself.
            ArgumentNullException.ThrowIfNull(source);
            if (ReferenceEquals(source, this)) return;

            // Decided against the current Baskets before anything is overwritten, because the
            // final block may replace that list.
            bool sameBaskets = SameBaskets(source);
            Preset = source.Preset;
            SignalMode = source.SignalMode;
            ExitMode = source.ExitMode;
            AveragingMode = source.AveragingMode;
            TpMode = source.TpMode;
            SameCrossPolicy = source.SameCrossPolicy;
            PreferDirectCross = source.PreferDirectCross;
            InvertSignal = source.InvertSignal;
            Window = source.Window;
            WindowShort = source.WindowShort;
            RhoMin = source.RhoMin;
            RhoShortMin = source.RhoShortMin;
            HalfLifeMinBars = source.HalfLifeMinBars;
            HalfLifeMaxBars = source.HalfLifeMaxBars;
            HalfLifeRecalcHours = source.HalfLifeRecalcHours;
            AtrPeriod = source.AtrPeriod;
            EwmaSpan = source.EwmaSpan;
            TrendPeriod = source.TrendPeriod;
            ZOut = source.ZOut;
            DIn = source.DIn;
            AnchorBars = source.AnchorBars;
            GridStepZ = source.GridStepZ;
            LotMultiplier = source.LotMultiplier;
            MaxLossPerBasketPct = source.MaxLossPerBasketPct;
            RhoBreak = source.RhoBreak;
            RhoBreakBars = source.RhoBreakBars;
            MaxHoldingBars = source.MaxHoldingBars;
            TpAtrMultiple = source.TpAtrMultiple;
            CostMultiple = source.CostMultiple;
            SpreadMedianMultiple = source.SpreadMedianMultiple;
            SpreadAnomalyMultiple = source.SpreadAnomalyMultiple;
            SlippagePipsPerLeg = source.SlippagePipsPerLeg;
            OvernightPipsPerDay = source.OvernightPipsPerDay;
            BlackoutBeforeMin = source.BlackoutBeforeMin;
            BlackoutAfterMin = source.BlackoutAfterMin;
            FridayCutoffUtcHour = source.FridayCutoffUtcHour;
            OpenDelayMinutes = source.OpenDelayMinutes;
            // Sessions is copied into a new list, so later edits to the source's list do not reach
            // this instance.
            Sessions = source.Sessions.ToList();
            MaxEffectiveLeverage = source.MaxEffectiveLeverage;
            OrderLeverage = source.OrderLeverage;
            VolScaleMin = source.VolScaleMin;
            VolScaleMax = source.VolScaleMax;
            VolAverageDays = source.VolAverageDays;
            MlMinProbability = source.MlMinProbability;
            EquityStopPct = source.EquityStopPct;
            DailyLossPct = source.DailyLossPct;
            LegTimeoutSec = source.LegTimeoutSec;
            ClockSkewMaxSeconds = source.ClockSkewMaxSeconds;
            ZInOverride = source.ZInOverride;
            RiskPerBasketPctOverride = source.RiskPerBasketPctOverride;
            MaxBasketsOverride = source.MaxBasketsOverride;
            TpPipsOverride = source.TpPipsOverride;
            MaxAddsOverride = source.MaxAddsOverride;
            ZStopOverride = source.ZStopOverride;
            // Risk, Recovery and Learning are updated field by field rather than replaced. Any
            // code already holding a reference to these objects therefore sees the new values
            // without fetching them again.
            Risk.MaxMarginUsePct = source.Risk.MaxMarginUsePct;
            Risk.MaxMarginPerBasketPct = source.Risk.MaxMarginPerBasketPct;
            Risk.MarginBufferPct = source.Risk.MarginBufferPct;
            Risk.CloseForeignOnKill = source.Risk.CloseForeignOnKill;
            Risk.MarginCallBlockRatio = source.Risk.MarginCallBlockRatio;
            Risk.MarginCallCloseRatio = source.Risk.MarginCallCloseRatio;
            Recovery.ThresholdMinutes = source.Recovery.ThresholdMinutes;
            Recovery.WarmupMinutes = source.Recovery.WarmupMinutes;
            Recovery.HeartbeatSeconds = source.Recovery.HeartbeatSeconds;
            Learning.Enabled = source.Learning.Enabled;
            Learning.WeeklyCycle = source.Learning.WeeklyCycle;
            Learning.Challenger = source.Learning.Challenger;

            // With the same legs, the existing BasketDefinition objects stay in place and only
            // Enabled and Note change, so references already held to those baskets stay current.
            if (sameBaskets)
            {
                // Indexing source.Baskets with this list's count is within bounds because
                // sameBaskets guarantees both lists have the same length.
                for (int i = 0; i < Baskets.Count; i++)
                {
                    Baskets[i].Enabled = source.Baskets[i].Enabled;
                    Baskets[i].Note = source.Baskets[i].Note;
                }
            }
            else
            {
                // Otherwise the list is rebuilt from new BasketDefinition objects copied field by
                // field, so this instance never shares basket objects with the source.
                Baskets = source.Baskets
                    .Select(b => new BasketDefinition { A = b.A, B = b.B, Enabled = b.Enabled, Note = b.Note })
                    .ToList();
            }
        }

        /// <summary>I cinque basket della specifica: due coppie correlate con cross sintetico.</summary>
        public static List<BasketDefinition> DefaultBaskets() => new()
        {
            new BasketDefinition { A = "EURUSD", B = "USDCHF", Note = "cross sintetico EURCHF" },
            new BasketDefinition { A = "AUDUSD", B = "USDCAD", Note = "cross sintetico AUDCAD" },
            new BasketDefinition { A = "NZDUSD", B = "EURNZD", Note = "cross sintetico EURUSD: replica EURUSD pagando due spread" },
            new BasketDefinition { A = "USDCAD", B = "EURUSD", Note = "cross sintetico EURCAD (stessa esposizione del basket 5)" },
            new BasketDefinition { A = "EURAUD", B = "AUDCAD", Note = "cross sintetico EURCAD (stessa esposizione del basket 4)" },
        };

        /// <summary>
        /// Simboli forex di cui servono le quotazioni M15: le gambe di ogni basket e,
        /// se richiesti, i cross sintetici diretti per permetterne
        /// lo scambio diretto in seguito.
        /// </summary>
        public List<string> Symbols(bool includeDirectCrosses)
        {
            // Legs come first, in basket order, upper-cased and without duplicates regardless of
            // case. For the five default baskets the legs give eight symbols, because basket 4
            // reuses USDCAD and EURUSD from baskets 2 and 1.
            var symbols = new List<string>();
            foreach (BasketDefinition basket in Baskets)
            {
                if (!symbols.Contains(basket.A, StringComparer.OrdinalIgnoreCase))
                    symbols.Add(basket.A.ToUpperInvariant());
                if (!symbols.Contains(basket.B, StringComparer.OrdinalIgnoreCase))
                    symbols.Add(basket.B.ToUpperInvariant());
            }

            // Direct crosses are appended only after all legs, so the leg symbols keep their
            // positions whether or not crosses are requested. A basket whose legs yield no cross
            // is skipped, and a cross already present as a leg is not added twice.
            if (includeDirectCrosses)
            {
                foreach (BasketDefinition basket in Baskets)
                {
                    // The cross symbol is added exactly as TryDerive returns it, without the
                    // upper-casing applied to legs; the duplicate check itself ignores case.
                    if (SyntheticCross.TryDerive(basket.A, basket.B, out SyntheticCross? cross) && cross is not null
                        && !symbols.Contains(cross.Symbol, StringComparer.OrdinalIgnoreCase))
                        symbols.Add(cross.Symbol);
                }
            }

            return symbols;
        }

        // ------------------------------------------------------------------ VALIDAZIONE

        /// <summary>Controlli di coerenza dei parametri; il ricercatore e il bot non partono se violati.</summary>
        public void Validate()
        {
            // Checks run in a fixed order and the first failure throws through Bad, so a file with
            // several errors reports only the first one. For example, window 10 stops here before
            // windowShort is looked at.
            if (Window is < 20 or > 2000) throw Bad("window", "fra 20 e 2000 barre");
            // windowShort has to be strictly below window: with window 100, windowShort 100 fails
            // and 99 passes, and the floor of 5 applies as well.
            if (WindowShort < 5 || WindowShort >= Window) throw Bad("windowShort", "almeno 5 e minore di window");
            if (RhoMin is < 0 or > 1 || RhoShortMin is < 0 or > 1) throw Bad("rhoMin/rhoShortMin", "fra 0 e 1");
            // Half-life bounds need a minimum of at least 1 bar and a maximum strictly greater
            // than it, so min 4 with max 4 is rejected.
            if (HalfLifeMinBars < 1 || HalfLifeMaxBars <= HalfLifeMinBars)
                throw Bad("halfLife", "min ≥ 1 e max > min");
            if (ZOut < 0) throw Bad("zOut", "non negativo");
            if (MaxLossPerBasketPct is <= 0 or > 20) throw Bad("maxLossPerBasketPct", "fra 0 e 20");
            if (MaxHoldingBars < 1) throw Bad("maxHoldingBars", "almeno 1");
            if (CostMultiple < 1) throw Bad("costMultiple", "almeno 1");
            // The two leverage limits use different ranges: MaxEffectiveLeverage is a double above
            // 0 and up to 30, while OrderLeverage is an integer from 1 to 30 inclusive.
            if (MaxEffectiveLeverage is <= 0 or > 30) throw Bad("maxEffectiveLeverage", "fra 0 e 30");
            if (OrderLeverage is < 1 or > 30) throw Bad("orderLeverage", "fra 1 e 30");
            if (EquityStopPct is <= 0 or > 50) throw Bad("equityStopPct", "fra 0 e 50");
            if (DailyLossPct is <= 0 or > 50) throw Bad("dailyLossPct", "fra 0 e 50");
            // LotMultiplier must lie between 1.0 and 1.5 inclusive, so any value below 1 is
            // rejected.
            if (LotMultiplier is < 1.0 or > 1.5) throw Bad("lotMultiplier", "fra 1,0 e 1,5");
            // An empty basket list, such as "baskets": [], is rejected here. A non-array value
            // never reaches this point because ReadBaskets substitutes the defaults.
            if (Baskets.Count == 0) throw Bad("baskets", "almeno un basket");
            // The nested Risk and Recovery objects run their own checks; Learning holds only
            // switches and gets no Validate call here.
            Risk.Validate();
            Recovery.Validate();

            // This loop also changes the data: each leg is trimmed and upper-cased and stays that
            // way after Validate returns, even when a later check throws. For example, ' eurusd'
            // becomes 'EURUSD' and then passes the six-letter test.
            foreach (BasketDefinition basket in Baskets)
            {
                basket.A = basket.A.Trim().ToUpperInvariant();
                basket.B = basket.B.Trim().ToUpperInvariant();
                if (basket.A.Length != 6 || basket.B.Length != 6)
                    throw Bad("baskets", $"'{basket.A}/{basket.B}' non è una coppia di simboli a sei lettere");
                // After the length test, SyntheticCross.TryDerive has to succeed for each pair;
                // the derived cross itself is discarded here.
                if (!SyntheticCross.TryDerive(basket.A, basket.B, out _))
                    throw Bad("baskets", $"'{basket.A}/{basket.B}' non hanno una valuta in comune: nessun cross sintetico");
            }

            // Preset-dependent checks come last and read Effective(), so they test the merged
            // value: a zin override in the file is what gets compared, not the preset default.
            // Then zStop must exceed zIn, riskPerBasketPct must lie above 0 and up to 5,
            // maxBaskets must be from 1 to 10, and tpPips must be above 0.
            if (Effective().ZIn <= Effective().ZOutOrZero(ZOut))
                throw Bad("zIn/zOut", "zIn deve superare zOut");
            if (Effective().ZStop <= Effective().ZIn) throw Bad("zStop", "deve superare zIn");
            if (Effective().RiskPerBasketPct is <= 0 or > 5.0)
                throw Bad("riskPerBasketPct", "fra 0 e 5");
            if (Effective().MaxBaskets is < 1 or > 10) throw Bad("maxBaskets", "fra 1 e 10");
            if (Effective().TpPips <= 0) throw Bad("tpPips", "positivo");
        }

        /// <summary>
        /// Builds the exception that every range check throws. The message always names
        /// strategy.json and the key, for example "strategy.json: 'window' deve essere fra 20 e
        /// 2000 barre."
        /// </summary>
        private static InvalidOperationException Bad(string key, string rule)
            => new($"strategy.json: '{key}' deve essere {rule}.");

        // ------------------------------------------------------------------ HASH E SNAPSHOT

        /// <summary>
        /// Impronta del config canonico: non cambia se cambia soltanto la formattazione
        /// del file.
        /// </summary>
        public string Hash()
        {
            // Takes the SHA-256 of the UTF-8 canonical string as upper-case hex from
            // Convert.ToHexString, keeps its first 16 characters (the first 8 digest bytes) and
            // lower-cases them. Two configs with the same Canonical text always get the same
            // 16-character id.
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(Canonical()));
            return Convert.ToHexString(digest)[..16].ToLowerInvariant();
        }

        /// <summary>Versione canonica del config, usata dall'impronta e nel run log.</summary>
        public string Canonical()
        {
            // Overrides are resolved before printing, so a file that overrides zIn with exactly
            // the preset's value produces the same text, and the same hash, as a file with no
            // override.
            BasketPreset p = Effective();
            var sb = new StringBuilder();
            // Every segment is formatted with InvariantCulture, so doubles always print with a dot
            // (0.6, not 0,6) and the fingerprint does not depend on the machine's locale.
            sb.Append(CultureInfo.InvariantCulture,
                $"preset={Preset};zIn={p.ZIn};risk={p.RiskPerBasketPct};maxBaskets={p.MaxBaskets};tp={p.TpPips};maxAdds={p.MaxAdds};zStop={p.ZStop};");
            sb.Append(CultureInfo.InvariantCulture,
                $"signal={SignalMode};exit={ExitMode};avg={AveragingMode};tpMode={TpMode};same={SameCrossPolicy};direct={PreferDirectCross};");
            sb.Append(CultureInfo.InvariantCulture,
                $"W={Window};Ws={WindowShort};rho={RhoMin};rhoS={RhoShortMin};hl={HalfLifeMinBars}-{HalfLifeMaxBars};atr={AtrPeriod};ewma={EwmaSpan};");
            sb.Append(CultureInfo.InvariantCulture,
                $"zOut={ZOut};dIn={DIn};anchor={AnchorBars};grid={GridStepZ};lotMul={LotMultiplier};maxLoss={MaxLossPerBasketPct};rhoBreak={RhoBreak}x{RhoBreakBars};hold={MaxHoldingBars};");
            sb.Append(CultureInfo.InvariantCulture,
                $"cost={CostMultiple};spreadMed={SpreadMedianMultiple};slip={SlippagePipsPerLeg};on={OvernightPipsPerDay};blackout={BlackoutBeforeMin}/{BlackoutAfterMin};fri={FridayCutoffUtcHour};open={OpenDelayMinutes};");
            sb.Append(CultureInfo.InvariantCulture,
                $"lev={MaxEffectiveLeverage}/{OrderLeverage};vol={VolScaleMin}-{VolScaleMax}/{VolAverageDays};pMin={MlMinProbability};eqStop={EquityStopPct};daily={DailyLossPct};");
            sb.Append(CultureInfo.InvariantCulture,
                $"margin={Risk.MaxMarginUsePct}/{Risk.MaxMarginPerBasketPct}/{Risk.MarginBufferPct};mcall={Risk.MarginCallBlockRatio}/{Risk.MarginCallCloseRatio};");
            sb.Append(CultureInfo.InvariantCulture,
                $"recovery={Recovery.ThresholdMinutes}/{Recovery.WarmupMinutes};learning={(Learning.Enabled ? 1 : 0)}/{(Learning.WeeklyCycle ? 1 : 0)}/{(Learning.Challenger ? 1 : 0)};");
            // Only the values appended in this method enter the text. Basket notes never affect
            // it, while reordering baskets or toggling one does; a basket prints as, for example,
            // EURUSD/USDCHF=1;
            foreach (BasketDefinition b in Baskets)
                sb.Append(CultureInfo.InvariantCulture, $"{b.A}/{b.B}={(b.Enabled ? 1 : 0)};");
            return sb.ToString();
        }

        // ------------------------------------------------------------------ CARICAMENTO

        /// <summary>Carica un config JSON da file; le chiavi con '_' sono documentazione.</summary>
        public static BasketStrategyConfig Load(string path, out List<string> warnings)
        {
            // A null, empty or whitespace path is rejected before the file system is touched. A
            // missing or unreadable file then throws from File.OpenRead, and malformed JSON throws
            // JsonException.
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            using FileStream stream = File.OpenRead(path);
            using JsonDocument doc = JsonDocument.Parse(stream, ParseOptions);
            // Parse reads the whole root element while the document and stream are still open.
            // Every value is converted to a string, number or bool, so nothing in the returned
            // config refers back to the document disposed afterwards.
            return Parse(doc.RootElement, out warnings);
        }

        /// <summary>Carica un config da testo JSON.</summary>
        public static BasketStrategyConfig ParseText(string json, out List<string> warnings)
        {
            using JsonDocument doc = JsonDocument.Parse(json, ParseOptions);
            // Takes the same route as Load for text already in memory. Like Load, it does not run
            // Validate, so the result may still hold out-of-range values.
            return Parse(doc.RootElement, out warnings);
        }

        /// <summary>
        /// Starts from a config with all property defaults, so keys missing from the file keep
        /// them. Keys are matched after ToLowerInvariant, so "Window" and "window" are the same
        /// key, and if a key appears twice the later occurrence overwrites the earlier one. An
        /// unknown enum text falls back to a default with a warning, while a non-numeric or
        /// non-boolean value for a numeric or boolean key throws.
        /// </summary>
        private static BasketStrategyConfig Parse(JsonElement root, out List<string> warnings)
        {
            warnings = new List<string>();
            var config = new BasketStrategyConfig();
            // A top-level array or scalar cannot carry settings, so the load ends here.
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("strategy.json deve contenere un oggetto.");

            foreach (JsonProperty p in root.EnumerateObject())
            {
                // Any key beginning with an underscore is documentation and is skipped silently;
                // this is how the _comment entries of DefaultJson load without warnings.
                if (p.Name.StartsWith('_')) continue;
                switch (p.Name.ToLowerInvariant())
                {
                    // BasketPresets.TryParse decides which names are accepted. An unknown name
                    // becomes Moderate and leaves a warning naming the key and the fallback.
                    case "preset":
                        config.Preset = BasketPresets.TryParse(Str(p), out PresetName preset)
                            ? preset
                            : Warn(warnings, p, PresetName.Moderate);
                        break;
                    case "signalmode":
                        // Enum names are parsed ignoring case, so "zscoresynthetic" is accepted.
                        config.SignalMode = Enum.TryParse(Str(p), true, out SignalMode signal)
                            ? signal : Warn(warnings, p, SignalMode.ZScoreSynthetic);
                        break;
                    case "exitmode":
                        config.ExitMode = Enum.TryParse(Str(p), true, out ExitMode exit)
                            ? exit : Warn(warnings, p, ExitMode.First);
                        break;
                    case "averagingmode":
                        config.AveragingMode = Enum.TryParse(Str(p), true, out AveragingMode avg)
                            ? avg : Warn(warnings, p, AveragingMode.Off);
                        break;
                    case "tpmode":
                        config.TpMode = Enum.TryParse(Str(p), true, out TpMode tp)
                            ? tp : Warn(warnings, p, TpMode.Pips);
                        break;
                    case "samecrosspolicy":
                        // The policy is chosen by substring: any text containing "half" in any
                        // case, such as "HalfSize", gives Half. Everything else, including a
                        // misspelling, gives Exclusive, and no warning is added.
                        config.SameCrossPolicy = Str(p).Contains("half", StringComparison.OrdinalIgnoreCase)
                            ? SameCrossPolicy.Half : SameCrossPolicy.Exclusive;
                        break;
                    case "preferdirectcross": config.PreferDirectCross = Bool(p); break;
                    // The warning is added whenever this key is present, even when its value is
                    // false.
                    case "invertsignal":
                        config.InvertSignal = Bool(p);
                        warnings.Add("invertSignal è solo per la ricerca: il bot lo ignora");
                        break;
                    case "window": config.Window = Int(p); break;
                    case "windowshort": config.WindowShort = Int(p); break;
                    case "rhomin": config.RhoMin = Num(p); break;
                    case "rhoshortmin": config.RhoShortMin = Num(p); break;
                    case "halflifeminbars": config.HalfLifeMinBars = Num(p); break;
                    case "halflifemaxbars": config.HalfLifeMaxBars = Num(p); break;
                    case "halfliferecalchours": config.HalfLifeRecalcHours = Int(p); break;
                    case "atrperiod": config.AtrPeriod = Int(p); break;
                    case "ewmaspan": config.EwmaSpan = Int(p); break;
                    case "trendperiod": config.TrendPeriod = Int(p); break;
                    case "zout": config.ZOut = Num(p); break;
                    case "din": config.DIn = Num(p); break;
                    case "anchorbars": config.AnchorBars = Int(p); break;
                    case "gridstepz": config.GridStepZ = Num(p); break;
                    case "lotmultiplier": config.LotMultiplier = Num(p); break;
                    case "maxlossperbasketpct": config.MaxLossPerBasketPct = Num(p); break;
                    case "rhobreak": config.RhoBreak = Num(p); break;
                    case "rhobreakbars": config.RhoBreakBars = Int(p); break;
                    case "maxholdingbars": config.MaxHoldingBars = Int(p); break;
                    case "tpatrmultiple": config.TpAtrMultiple = Num(p); break;
                    case "costmultiple": config.CostMultiple = Num(p); break;
                    case "spreadmedianmultiple": config.SpreadMedianMultiple = Num(p); break;
                    case "spreadanomalymultiple": config.SpreadAnomalyMultiple = Num(p); break;
                    case "slippagepipsperleg": config.SlippagePipsPerLeg = Num(p); break;
                    case "overnightpipsperday": config.OvernightPipsPerDay = Num(p); break;
                    case "blackoutbeforemin": config.BlackoutBeforeMin = Int(p); break;
                    case "blackoutaftermin": config.BlackoutAfterMin = Int(p); break;
                    case "fridaycutoffutchour": config.FridayCutoffUtcHour = Int(p); break;
                    case "opendelayminutes": config.OpenDelayMinutes = Int(p); break;
                    case "sessions": config.Sessions = ReadSessions(p.Value, warnings); break;
                    case "maxeffectiveleverage": config.MaxEffectiveLeverage = Num(p); break;
                    case "orderleverage": config.OrderLeverage = Int(p); break;
                    case "volscalemin": config.VolScaleMin = Num(p); break;
                    case "volscalemax": config.VolScaleMax = Num(p); break;
                    case "volaveragedays": config.VolAverageDays = Int(p); break;
                    case "mlminprobability": config.MlMinProbability = Num(p); break;
                    case "equitystoppct": config.EquityStopPct = Num(p); break;
                    case "dailylosspct": config.DailyLossPct = Num(p); break;
                    case "legtimeoutsec": config.LegTimeoutSec = Int(p); break;
                    case "clockskewmaxseconds": config.ClockSkewMaxSeconds = Int(p); break;
                    // The six preset keys do not set properties directly; they fill the override
                    // fields that Effective applies on top of the preset. So "maxBaskets": 0 or
                    // "maxAdds": -1 in the file behave as if the key were absent.
                    case "zin": config.ZInOverride = Num(p); break;
                    case "riskperbasketpct": config.RiskPerBasketPctOverride = Num(p); break;
                    case "maxbaskets": config.MaxBasketsOverride = Int(p); break;
                    case "tppips": config.TpPipsOverride = Num(p); break;
                    case "maxadds": config.MaxAddsOverride = Int(p); break;
                    case "zstop": config.ZStopOverride = Num(p); break;
                    // Nested sections are read by their own helpers. When the value has the wrong
                    // JSON shape, those helpers fall back to defaults with a warning instead of
                    // throwing.
                    case "baskets": config.Baskets = ReadBaskets(p.Value, warnings); break;
                    case "risk": config.Risk = ReadRisk(p.Value, warnings); break;
                    case "recovery": config.Recovery = ReadRecovery(p.Value, warnings); break;
                    case "learning": config.Learning = ReadLearning(p.Value, warnings); break;
                    // Unknown keys are reported but do not stop the load. A misspelled key such as
                    // "windw" leaves Window at its default, and only the warning shows it.
                    default:
                        warnings.Add($"chiave sconosciuta '{p.Name}' in strategy.json");
                        break;
                }
            }

            return config;
        }

        /// <summary>
        /// Accepts two item shapes: a string such as "EURUSD/USDCHF" split on the slash, or an
        /// object with a, b, enabled and note. A string without exactly one slash, or a number,
        /// array or null item, is dropped without a warning. Symbols are neither trimmed nor
        /// checked here; Validate does that later.
        /// </summary>
        private static List<BasketDefinition> ReadBaskets(JsonElement e, List<string> warnings)
        {
            var list = new List<BasketDefinition>();
            // A non-array value returns the five default baskets rather than an empty list, so a
            // malformed baskets entry still leaves a usable set.
            if (e.ValueKind != JsonValueKind.Array)
            {
                warnings.Add("'baskets' deve essere un array: uso i cinque basket predefiniti");
                return DefaultBaskets();
            }

            foreach (JsonElement item in e.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var text = item.GetString() ?? string.Empty;
                    string[] parts = text.Split('/');
                    // String items set only A and B; Enabled and Note keep whatever a new
                    // BasketDefinition starts with.
                    if (parts.Length == 2) list.Add(new BasketDefinition { A = parts[0], B = parts[1] });
                    continue;
                }

                if (item.ValueKind != JsonValueKind.Object) continue;
                var basket = new BasketDefinition();
                // Unknown fields inside a basket object, including '_' ones, fall through the
                // switch without a warning, unlike in the other nested sections.
                foreach (JsonProperty f in item.EnumerateObject())
                {
                    switch (f.Name.ToLowerInvariant())
                    {
                        case "a": basket.A = Str(f); break;
                        case "b": basket.B = Str(f); break;
                        case "enabled": basket.Enabled = Bool(f); break;
                        case "note": basket.Note = Str(f); break;
                    }
                }
                // An object item is kept even if a or b is missing; such a basket keeps
                // BasketDefinition's starting value for that leg and is left to Validate's checks.
                list.Add(basket);
            }

            return list;
        }

        /// <summary>
        /// Starts from the RiskOptions defaults, so only keys present in the object change
        /// anything. A non-object value keeps every default and adds one warning, and unknown keys
        /// are reported with a risk. prefix.
        /// </summary>
        private static RiskOptions ReadRisk(JsonElement e, List<string> warnings)
        {
            var b = new RiskOptions();
            if (e.ValueKind != JsonValueKind.Object)
            {
                warnings.Add("'risk' deve essere un oggetto: uso i valori di fabbrica");
                return b;
            }

            foreach (JsonProperty f in e.EnumerateObject())
            {
                if (f.Name.StartsWith('_')) continue;
                switch (f.Name.ToLowerInvariant())
                {
                    case "maxmarginusepct": b.MaxMarginUsePct = Num(f); break;
                    case "maxmarginperbasketpct": b.MaxMarginPerBasketPct = Num(f); break;
                    case "marginbufferpct": b.MarginBufferPct = Num(f); break;
                    case "closeforeignonkill": b.CloseForeignOnKill = Bool(f); break;
                    case "margincallblockratio": b.MarginCallBlockRatio = Num(f); break;
                    case "margincallcloseratio": b.MarginCallCloseRatio = Num(f); break;
                    default: warnings.Add($"chiave sconosciuta 'risk.{f.Name}' in strategy.json"); break;
                }
            }

            return b;
        }

        /// <summary>
        /// Follows the same pattern for the learning switches: each of enabled, weeklyCycle and
        /// challenger is read on its own, and this reader never makes one depend on another.
        /// </summary>
        private static LearningOptions ReadLearning(JsonElement e, List<string> warnings)
        {
            var o = new LearningOptions();
            if (e.ValueKind != JsonValueKind.Object)
            {
                warnings.Add("'learning' deve essere un oggetto: uso i valori di fabbrica (tutto spento)");
                return o;
            }

            foreach (JsonProperty f in e.EnumerateObject())
            {
                if (f.Name.StartsWith('_')) continue;
                switch (f.Name.ToLowerInvariant())
                {
                    case "enabled": o.Enabled = Bool(f); break;
                    case "weeklycycle": o.WeeklyCycle = Bool(f); break;
                    case "challenger": o.Challenger = Bool(f); break;
                    default: warnings.Add($"chiave sconosciuta 'learning.{f.Name}' in strategy.json"); break;
                }
            }

            return o;
        }

        /// <summary>
        /// Reads the recovery timings as integers through Int, so 10.4 becomes 10; their ranges are
        /// checked later by Recovery.Validate, not here.
        /// </summary>
        private static RecoveryOptions ReadRecovery(JsonElement e, List<string> warnings)
        {
            var r = new RecoveryOptions();
            if (e.ValueKind != JsonValueKind.Object)
            {
                warnings.Add("'recovery' deve essere un oggetto: uso i valori di fabbrica");
                return r;
            }

            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (p.Name.StartsWith('_')) continue;
                switch (p.Name.ToLowerInvariant())
                {
                    case "thresholdminutes": r.ThresholdMinutes = Int(p); break;
                    case "warmupminutes": r.WarmupMinutes = Int(p); break;
                    case "heartbeatseconds": r.HeartbeatSeconds = Int(p); break;
                    default: warnings.Add($"chiave sconosciuta 'recovery.{p.Name}' in strategy.json"); break;
                }
            }

            return r;
        }

        /// <summary>
        /// Each item must be a string of the form "HH-HH": "07-16" gives (7, 16). An item that does
        /// not split into exactly two integers, such as "7:00-16:00", is dropped silently, while an
        /// item that is not a string makes GetString throw and ends the load. No hour range or
        /// order is checked.
        /// </summary>
        private static List<(int From, int To)> ReadSessions(JsonElement e, List<string> warnings)
        {
            var list = new List<(int, int)>();
            // A wrong shape yields an empty list, which the property comment defines as no session
            // restriction.
            if (e.ValueKind != JsonValueKind.Array)
            {
                warnings.Add("'sessions' deve essere un array di \"HH-HH\" in UTC");
                return list;
            }

            foreach (JsonElement item in e.EnumerateArray())
            {
                var text = item.GetString() ?? string.Empty;
                string[] parts = text.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0], out int from) && int.TryParse(parts[1], out int to))
                    list.Add((from, to));
            }

            return list;
        }

        /// <summary>
        /// Records the key and the fallback's text, then returns the fallback so the call can sit
        /// inside a conditional expression. The message uses the key as written in the file, not
        /// lower-cased.
        /// </summary>
        private static T Warn<T>(List<string> warnings, JsonProperty p, T fallback)
        {
            warnings.Add($"valore non riconosciuto per '{p.Name}': uso {fallback}");
            return fallback;
        }

        /// <summary>
        /// Strings are returned as text, and any other JSON value returns its raw JSON. So the
        /// number 2 arrives as "2" and true as "true", and the callers then parse that text.
        /// </summary>
        private static string Str(JsonProperty p)
            => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? string.Empty : p.Value.GetRawText();

        /// <summary>
        /// Accepts a JSON number or a numeric string in invariant format: 1.5 and "1.5" both work,
        /// while "1,5" fails and throws with the key name.
        /// </summary>
        private static double Num(JsonProperty p)
        {
            if (p.Value.ValueKind == JsonValueKind.Number) return p.Value.GetDouble();
            if (p.Value.ValueKind == JsonValueKind.String &&
                double.TryParse(p.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            throw new InvalidOperationException($"strategy.json: '{p.Name}' deve essere un numero.");
        }

        /// <summary>
        /// Rounds with Math.Round's default midpoint rule, which rounds to even: 2.5 becomes 2, 3.5
        /// becomes 4 and 14.4 becomes 14.
        /// </summary>
        private static int Int(JsonProperty p) => (int)Math.Round(Num(p));

        /// <summary>
        /// JSON true and false map directly. A string is trimmed and lower-cased and counts as true
        /// only for true, 1, yes, sì or si, so "no", "2" or "" give false. A number such as 1, or
        /// null, throws with the key name.
        /// </summary>
        private static bool Bool(JsonProperty p)
        {
            return p.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => (p.Value.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                    is "true" or "1" or "yes" or "sì" or "si",
                _ => throw new InvalidOperationException($"strategy.json: '{p.Name}' deve essere vero o falso."),
            };
        }
    }
}
