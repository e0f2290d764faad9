/*
 * Builds the settings catalogue as an ordered list of groups, each holding fields with a path,
 * label, formatted initial value, kind, bounds or choices, scope and tooltip. `Build` is the entry
 * point: it reads the live `BotConfig` and `BasketStrategyConfig`, assembles seven groups through
 * private group builders, then runs `Validate` on every field before returning. The group builders
 * share a few small helpers that fix the text form of `Initial`, so every field of one kind is
 * formatted the same way. Strategy paths carry the `S` prefix, while config paths are bare dotted
 * names. `Index` flattens any group list into a case-insensitive lookup by path.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Settings;

/// <summary>
/// Every setting Selvedex exposes, with its type, its allowed values and the text shown next to it.
/// </summary>
public static class SettingsCatalogue
{
    /// <summary>
    /// Prefix for every path that lives in the strategy settings, such as "strategy:preset" or
    /// "strategy:baskets[0].enabled". Config paths such as "run.autostart" have no prefix, so the
    /// two families of paths cannot collide.
    /// </summary>
    private const string S = "strategy:";

    /// <summary>
    /// The list order is the order of the collection expression below, and each group's fields keep
    /// the order in which their builder added them. Both arguments are read only to fill `Initial`
    /// values and tooltips. Neither object is stored.
    /// </summary>
    public static IReadOnlyList<SettingGroup> Build(BotConfig config, BasketStrategyConfig strategy)
    {
        // Both checks run before any group is built, so a null argument fails fast instead of
        // surfacing as a dereference inside a builder.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(strategy);

        // Each builder reads only the part of the configuration it needs: `Strategy` and
        // `Advanced` take the strategy object, and the other five take the bot config.
        List<SettingGroup> groups = [
            Account(config), Execution(config), Strategy(strategy), Advanced(strategy),
            Telegram(config), Interface(config), Logging(config)
        ];
        // Validation runs only after every group exists, across all groups in list order. If any
        // `Validate` throws, the exception leaves `Build` and no catalogue is returned, even when
        // earlier groups were fine.
        foreach (SettingField field in groups.SelectMany(g => g.Fields))
        {
            field.Validate();
        }
        // The caller receives the same `List` instance typed as `IReadOnlyList`.
        return groups;
    }

    /// <summary>
    /// Flattens every group's fields into one dictionary keyed by `Path`, ignoring case.
    /// `ToDictionary` throws `ArgumentException` on a duplicate key, so two fields whose paths
    /// differ only in case (for example "run.allowLive" and "Run.AllowLive") would make indexing
    /// fail. Paths built from one `Build` call are distinct: the per-basket paths use ".enabled",
    /// ".a" and ".b" suffixes.
    /// </summary>
    public static Dictionary<string, SettingField> Index(IEnumerable<SettingGroup> groups) =>
        groups.SelectMany(g => g.Fields).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// `B`, `N` and `I` route every boolean, double and int through the matching
    /// `SettingField.Format` overload. That keeps `Initial` in one text form for each kind,
    /// whichever builder produced the field.
    /// </summary>
    private static string B(bool v) => SettingField.Format(v);

    private static string N(double v) => SettingField.Format(v);

    private static string I(int v) => SettingField.Format(v);

    /// <summary>
    /// A config-target group with two fields: the account choice and the switch that allows the
    /// live account. Neither field sets `Scope` except the account choice, so `allowLive` keeps the
    /// default that `SettingField` gives the property.
    /// </summary>
    private static SettingGroup Account(BotConfig config) =>
        new("conto", "Conto",
            "Su quale conto eToro lavora il bot. Demo è il conto demo (ordini veri, denaro virtuale); Live il conto reale. "
            + "Le chiavi dei due conti si inseriscono qui sotto e restano cifrate con la password dell'interfaccia.",
            SettingTarget.Config)
        {
            Fields = {
                new SettingField
                {
                    // The initial value collapses the run mode to exactly one of the two choices:
                    // any mode for which `IsLive()` is true shows "Live", and everything else
                    // shows "Demo". `Restart` scope marks it as taking effect only when the engine
                    // restarts.
                    Path = "run.executionMode", Label = "Conto",
                    Initial = config.Run.Mode.IsLive() ? "Live" : "Demo", Kind = SettingKind.Choice, Choices = ["Demo", "Live"],
                    Scope = SettingScope.Restart,
                    Tooltip = "Demo: il conto demo di eToro, ordini veri e denaro virtuale. Live: il conto reale; serve "
                              + "«Consenti il conto reale» e la frase CONFERMO LIVE a ogni avvio, e il motore non parte mai da solo. "
                              + "Il cambio è rifiutato finché ci sono basket aperti o ordini in sospeso (chiudili, anche con il "
                              + "kill-switch) e richiede le chiavi del conto scelto. Con il motore acceso lo riavvia da sé, senza chiudere niente."
                },
                new SettingField
                {
                    Path = "run.allowLive", Label = "Consenti il conto reale",
                    Initial = B(config.Run.AllowLive), Kind = SettingKind.Boolean,
                    Tooltip = "Senza questo interruttore la modalità Live viene rifiutata. Anche con l'interruttore acceso, "
                              + "ogni avvio in Live chiede di scrivere CONFERMO LIVE."
                }
            }
        };

    /// <summary>
    /// Engine-timing settings from `config.Run` and `config.Etoro`. The integer ranges bound
    /// polling, status and timeout intervals in seconds.
    /// </summary>
    private static SettingGroup Execution(BotConfig config) =>
        new("esecuzione", "Esecuzione",
            "Come gira il motore. In ogni modalità il bot apre e chiude i basket da solo, senza chiedere conferma per il singolo ordine.",
            SettingTarget.Config)
        {
            Fields = {
                new SettingField
                {
                    // `autostart` and `closeOnShutdown` set no `Scope`, so they keep the
                    // `SettingField` default. The other fields in this group use `Engine`.
                    Path = "run.autostart", Label = "Avvio automatico", Initial = B(config.Run.Autostart),
                    Kind = SettingKind.Boolean,
                    Tooltip = "Acceso: all'avvio del container il motore parte da solo. Mai in Live, che aspetta AVVIA con "
                              + "la frase CONFERMO LIVE (e manda un avviso). Vale dal prossimo avvio del container."
                },
                new SettingField
                {
                    Path = "run.closeOnShutdown", Label = "Chiudi i basket all'arresto",
                    Initial = B(config.Run.CloseOnShutdown), Kind = SettingKind.Boolean,
                    Tooltip = "Acceso: FERMA e lo spegnimento del container chiudono i basket aperti a mercato. Spento: restano "
                              + "sul conto con gli stop nativi sul server, ma senza nessuno che applichi il take-profit o lo stop di "
                              + "basket finché il bot non riparte. Un riavvio automatico dopo un cambio delle impostazioni non chiude mai niente."
                },
                new SettingField
                {
                    Path = "run.pollSeconds", Label = "Lettura quotazioni ogni", Initial = I(config.Run.PollSeconds),
                    Kind = SettingKind.Integer, Scope = SettingScope.Engine, Suffix = "secondi", Minimum = 2, Maximum = 30,
                    Tooltip = "Una richiesta per tutti gli strumenti. 3 s = 20 richieste al minuto su una quota condivisa di 120: "
                              + "resta spazio per candele e costi. Take-profit e stop di basket vengono controllati a ogni lettura."
                },
                new SettingField
                {
                    Path = "run.statusSeconds", Label = "Riga di stato ogni", Initial = I(config.Run.StatusSeconds),
                    Kind = SettingKind.Integer, Scope = SettingScope.Engine, Suffix = "secondi", Minimum = 10, Maximum = 3600,
                    Tooltip = "Ogni quanto il bot scrive nel log una riga con equity, drawdown e lo stato di ogni basket."
                },
                new SettingField
                {
                    Path = "etoro.fillTimeoutSeconds", Label = "Attesa esito ordine",
                    Initial = I(config.Etoro.FillTimeoutSeconds), Kind = SettingKind.Integer, Scope = SettingScope.Engine,
                    Suffix = "secondi", Minimum = 1, Maximum = 60,
                    Tooltip = "eToro lavora gli ordini in modo asincrono: il bot interroga l'esito per questo tempo, poi tratta "
                              + "l'ordine come non confermato, lo lascia nel registro e riconcilia con le posizioni sul conto. "
                              + "È anche il timeout della seconda gamba (leg-risk)."
                },
                new SettingField
                {
                    Path = "etoro.requestTimeoutSeconds", Label = "Timeout richieste",
                    Initial = I(config.Etoro.RequestTimeoutSeconds), Kind = SettingKind.Integer, Scope = SettingScope.Engine,
                    Suffix = "secondi", Minimum = 3, Maximum = 120,
                    Tooltip = "Oltre questo tempo una richiesta HTTP a eToro viene abbandonata (e, se era una lettura, ritentata)."
                }
            }
        };

    /// <summary>
    /// Unlike the expression-bodied builders, this one needs statements because it loops over the
    /// baskets. It therefore creates the group first and fills `g.Fields` step by step. All fields
    /// target the strategy settings and use the `S` prefix.
    /// </summary>
    private static SettingGroup Strategy(BasketStrategyConfig s)
    {
        // `SettingTarget.Strategy` routes edits of this group to the strategy settings rather than
        // the bot config.
        SettingGroup g = new("strategia", "Strategia",
            "Il preset, i basket, il rischio e i cancelli d'ingresso (strategy.json). Un cambio vale subito per i basket "
            + "nuovi: quelli aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Ogni cambio "
            + "finisce nel ledger con l'impronta della strategia.",
            SettingTarget.Strategy);

        // The three presets are read once so the tooltip can quote their current numbers. The
        // tooltip text therefore follows whatever `BasketPresets` defines instead of being fixed
        // text.
        BasketPreset conservative = BasketPresets.Conservative, moderate = BasketPresets.Moderate, aggressive = BasketPresets.Aggressive;
        // `string.Create` with `InvariantCulture` formats the preset numbers with a dot as the
        // decimal separator whatever the process culture is. The preset choices must match
        // `s.Preset.ToString()` spellings for `Initial` to be one of them.
        g.Fields.Add(new SettingField
        {
            Path = $"{S}preset", Label = "Preset", Initial = s.Preset.ToString(), Kind = SettingKind.Choice,
            Choices = ["Conservative", "Moderate", "Aggressive"], Scope = SettingScope.Engine,
            Tooltip = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Fissa sei numeri. Conservative: zIn {conservative.ZIn}, rischio {conservative.RiskPerBasketPct} % per basket, {conservative.MaxBaskets} basket, TP {conservative.TpPips} pip, {conservative.MaxAdds} aggiunte, zStop {conservative.ZStop}. "
                + $"Moderate: zIn {moderate.ZIn}, rischio {moderate.RiskPerBasketPct} %, {moderate.MaxBaskets} basket, TP {moderate.TpPips} pip, {moderate.MaxAdds} aggiunta, zStop {moderate.ZStop}. "
                + $"Aggressive: zIn {aggressive.ZIn}, rischio {aggressive.RiskPerBasketPct} %, {aggressive.MaxBaskets} basket, TP {aggressive.TpPips} pip, {aggressive.MaxAdds} aggiunte, zStop {aggressive.ZStop}. "
                + $"I valori in Avanzate ▸ Sovrascritture, se compilati, prevalgono. Il bandit propone un preset ma non lo "
                + $"cambia mai: lo sceglie solo chi opera.")
        });

        // Adds one on/off field per basket. The path uses the list index, so reordering
        // `s.Baskets` changes which basket a stored path refers to.
        for (int i = 0; i < s.Baskets.Count; i++)
        {
            BasketDefinition b = s.Baskets[i];
            // The label shows the derived synthetic cross when `TryDerive` succeeds and yields a
            // non-null result, and "?" otherwise. A pair with no derivable cross still gets its
            // field rather than being skipped.
            string cross = SyntheticCross.TryDerive(b.A, b.B, out SyntheticCross? derived) && derived is not null ? derived.Symbol : "?";
            // The basket's `Note` is appended after a space and `TrimEnd` removes the trailing
            // blank when there is nothing to append. For example, an empty note leaves
            // "...time-stop). " trimmed to "...time-stop)." A null note interpolates as empty and
            // is trimmed the same way.
            g.Fields.Add(new SettingField
            {
                Path = $"{S}baskets[{i}].enabled", Label = $"Basket {b.A}/{b.B} ({cross})", Initial = B(b.Enabled), Kind = SettingKind.Boolean,
                Scope = SettingScope.Engine,
                Tooltip = "Acceso: il bot può aprire questo basket. Spento: niente nuove entrate né aggiunte; un basket già aperto continua a essere "
                          + $"seguito fino alla chiusura (take-profit, stop, time-stop). {b.Note}".TrimEnd()
            });
        }

        // The three loss limits are percentages held as doubles, each with a lower bound of 0.1 so
        // a limit can never be set to zero. The per-basket loss tops out at 20 rather than 50.
        g.Fields.Add(Number($"{S}equityStopPct", "Equity stop", s.EquityStopPct, "% dal picco", 0.1, 50, SettingScope.Engine,
            "Perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca fino al reset manuale con motivazione."));
        g.Fields.Add(Number($"{S}dailyLossPct", "Perdita giornaliera massima", s.DailyLossPct, "% dell'equity", 0.1, 50, SettingScope.Engine,
            "Calo dell'equity netta dalla mezzanotte UTC (cassa esclusa) oltre il quale niente nuove entrate né aggiunte fino alle 00:00 UTC, anche se poi l'equity recupera; le uscite restano attive."));
        g.Fields.Add(Number($"{S}maxLossPerBasketPct", "Perdita massima per basket", s.MaxLossPerBasketPct, "% dell'equity", 0.1, 20, SettingScope.Engine,
            "Stop di basket sul P&L netto, fissato all'ingresso in USD: un basket già aperto tiene il limite con cui è entrato."));

        // The margin settings come from `s.Risk`. Each field's range is checked on its own; these
        // bounds alone do not tie one margin field to another.
        g.Fields.Add(Number($"{S}risk.maxMarginUsePct", "Margine totale massimo", s.Risk.MaxMarginUsePct, "% dell'equity", 1, 100, SettingScope.Engine,
            "Margine impegnato da tutte le posizioni dopo l'apertura di un basket. La size è il minimo fra quella a rischio e quella a margine."));
        g.Fields.Add(Number($"{S}risk.maxMarginPerBasketPct", "Margine massimo per basket", s.Risk.MaxMarginPerBasketPct, "% dell'equity", 1, 100, SettingScope.Engine,
            "Margine delle due gambe di un basket. Non può superare il margine totale massimo."));
        g.Fields.Add(Number($"{S}risk.marginBufferPct", "Margine di sicurezza sul disponibile", s.Risk.MarginBufferPct, "%", 0, 200, SettingScope.Engine,
            "Il disponibile deve superare il margine richiesto di questa percentuale prima di inviare la gamba A e, ricontrollato, prima della B (altrimenti A viene richiusa)."));
        // The block ratio and the close ratio share the range 1–10 and are both equity divided by
        // used margin. A maintainer adding a cross-check should keep the two paths in mind
        // together.
        g.Fields.Add(Number($"{S}risk.marginCallBlockRatio", "Blocco entrate sotto equity/margine", s.Risk.MarginCallBlockRatio, "×", 1, 10, SettingScope.Engine,
            "Sotto questo rapporto fra equity e margine usato niente nuove entrate."));
        g.Fields.Add(Number($"{S}risk.marginCallCloseRatio", "Chiusura sotto equity/margine", s.Risk.MarginCallCloseRatio, "×", 1, 10, SettingScope.Engine,
            "Sotto questo rapporto il bot chiude il basket con il P&L peggiore, per allontanare la margin call."));
        // This is only the starting value that kill-switch paths take for foreign positions. The
        // field itself stores a single boolean with `Engine` scope.
        g.Fields.Add(Bool($"{S}risk.closeForeignOnKill", "Il kill-switch chiude anche le posizioni esterne", s.Risk.CloseForeignOnKill, SettingScope.Engine,
            "La scelta di partenza per le posizioni che il bot non ha aperto. Il dialogo del kill-switch parte con la "
            + "casella «posizioni esterne» uguale a questa e la tua scelta lì vale per quel kill-switch; la usano così "
            + "come sono Telegram /kill e il file STOP (la console, dove chiede, la propone come risposta di "
            + "partenza). Spento (di fabbrica): le posizioni esterne restano."));

        // Recovery timings are integers. `warmupMinutes` may be 0, which the tooltip's wording
        // makes a block of zero length, while the threshold must be at least one minute.
        g.Fields.Add(Integer($"{S}recovery.thresholdMinutes", "Recupero dopo un'assenza di", s.Recovery.ThresholdMinutes, "minuti", 1, 1440, SettingScope.Engine,
            "Più di così senza heartbeat o senza un ciclo (riavvio, sospensione, container fermo): prima di ogni entrata il bot risolve gli ordini, riconcilia, riscalda le serie e rivaluta ogni basket aperto."));
        g.Fields.Add(Integer($"{S}recovery.warmupMinutes", "Riscaldamento dopo recupero o reset", s.Recovery.WarmupMinutes, "minuti", 0, 1440, SettingScope.Engine,
            "Per quanto le entrate restano bloccate dopo un recupero o un reset, mentre le quotazioni si assestano."));
        // The tooltip's worked figure follows from its own rule: three missed intervals plus 15
        // seconds, so with 30 seconds it is 3 × 30 + 15 = 105 seconds.
        g.Fields.Add(Integer($"{S}recovery.heartbeatSeconds", "Heartbeat ogni", s.Recovery.HeartbeatSeconds, "secondi", 5, 600, SettingScope.Engine,
            "Ogni quanto il bot scrive data/state/heartbeat.json: è la prova, per il recupero e per il controllo di salute del container, che il ciclo gira. Il controllo di salute segnala un problema dopo tre intervalli senza battito più 15 secondi (105 s con 30)."));

        // The three learning switches come from `s.Learning`. The later two describe behaviour
        // that only applies while `enabled` is on, but each is stored and edited independently.
        g.Fields.Add(Bool($"{S}learning.enabled", "Apprendimento attivo", s.Learning.Enabled, SettingScope.Engine,
            "Spento di fabbrica (ADR-0006): la logistica resta in ombra e p_ML è solo una colonna del ledger. Acceso: il cancello ML può attivarsi e il ciclo settimanale e il challenger possono girare. Accendilo solo dopo il criterio di riattivazione (300 basket chiusi in Demo, P&L forward ≥ 0)."));
        g.Fields.Add(Bool($"{S}learning.weeklyCycle", "Ciclo settimanale nel bot", s.Learning.WeeklyCycle, SettingScope.Engine,
            "Con l'apprendimento attivo, il ciclo di addestramento gira nel bot la domenica dopo le 10 UTC."));
        g.Fields.Add(Bool($"{S}learning.challenger", "Challenger MLP", s.Learning.Challenger, SettingScope.Engine,
            "Con l'apprendimento attivo, il ciclo addestra anche la piccola rete neurale che sfida la logistica."));

        // Entry-gate thresholds follow. The multiples have a lower bound of 1, so a gate can never
        // be looser than the reference it multiplies.
        g.Fields.Add(Number($"{S}costMultiple", "Il TP deve valere almeno", s.CostMultiple, "× il costo", 1, 20, SettingScope.Engine,
            "Entrata solo se il take-profit vale almeno questo multiplo del costo del giro (spread reali delle due gambe, markup dell'API, overnight stimato)."));
        g.Fields.Add(Number($"{S}spreadMedianMultiple", "Spread massimo all'ingresso", s.SpreadMedianMultiple, "× la mediana 24 h", 1, 20, SettingScope.Engine,
            "Entrata solo se lo spread di ogni gamba non supera questo multiplo della sua mediana delle ultime 24 ore."));
        g.Fields.Add(Number($"{S}spreadAnomalyMultiple", "Spread anomalo (chiusura forzata)", s.SpreadAnomalyMultiple, "× la mediana 24 h", 1, 50, SettingScope.Engine,
            "Uno spread oltre questo multiplo per tre chiusure di barra di fila chiude il basket aperto."));
        // A value of 0 is allowed here, meaning no estimated overnight cost is added when the
        // fallback applies.
        g.Fields.Add(Number($"{S}overnightPipsPerDay", "Overnight stimato", s.OvernightPipsPerDay, "pip al giorno", 0, 50, SettingScope.Engine,
            "Usato dal cancello dei costi quando l'API non dà il costo overnight dello strumento."));
        // Both blackout windows allow 0 to 720 minutes, so either side can be turned off
        // independently by setting it to zero.
        g.Fields.Add(Integer($"{S}blackoutBeforeMin", "Niente entrate prima di un evento", s.BlackoutBeforeMin, "minuti", 0, 720, SettingScope.Engine,
            "Minuti prima di un evento ad alto impatto sulle valute del basket in cui non si entra."));
        g.Fields.Add(Integer($"{S}blackoutAfterMin", "Niente entrate dopo un evento", s.BlackoutAfterMin, "minuti", 0, 720, SettingScope.Engine,
            "Minuti dopo un evento ad alto impatto in cui non si entra."));
        // An hour of the day in UTC, hence the range 0–23.
        g.Fields.Add(Integer($"{S}fridayCutoffUtcHour", "Stop entrate del venerdì", s.FridayCutoffUtcHour, "ora UTC", 0, 23, SettingScope.Engine,
            "Dal venerdì a quest'ora UTC fino alla riapertura niente nuove entrate: nessun basket nuovo attraversa il fine settimana."));
        g.Fields.Add(Integer($"{S}openDelayMinutes", "Attesa dopo l'apertura settimanale", s.OpenDelayMinutes, "minuti", 0, 720, SettingScope.Engine,
            "Minuti dopo la riapertura della domenica sera in cui non si entra: spread larghi e prezzi instabili."));
        // Each session is rendered as two-digit hours joined by a dash, and the sessions are
        // joined by commas. For example, sessions 7–16 and 20–22 become "07-16,20-22". An empty
        // session list yields an empty string, which `AllowEmpty` accepts and the tooltip defines
        // as "always".
        g.Fields.Add(new SettingField
        {
            Path = $"{S}sessions", Label = "Fasce orarie di ingresso", Initial = string.Join(",", s.Sessions.Select(x => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x.From:00}-{x.To:00}"))),
            Kind = SettingKind.List, Scope = SettingScope.Engine, AllowEmpty = true, Suffix = "UTC, HH-HH",
            Tooltip = "Fasce orarie UTC in cui sono ammesse le entrate, separate da virgole (es. 07-16,20-22). Vuoto = sempre. Le uscite non hanno orari."
        });

        return g;
    }

    /// <summary>
    /// The advanced group holds the preset overrides, signal and exit modes, indicator windows and
    /// thresholds, followed by the pair codes of each basket. It targets the strategy settings like
    /// the group above.
    /// </summary>
    private static SettingGroup Advanced(BasketStrategyConfig s)
    {
        // The trailing `IsAdvanced: true` is a named constructor argument. It is the only group in
        // the catalogue flagged this way.
        SettingGroup g = new("avanzate", "Strategia ▸ avanzate",
            "Sovrascritture del preset, indicatori, finestre e soglie. Ogni numero è documentato in strategy.json; un cambio "
            + "qui è una decisione che il forward test giudica, e finisce nel ledger come ogni altro.", SettingTarget.Strategy, IsAdvanced: true);

        // The currently selected preset supplies the fallback values quoted in each override
        // tooltip. If the preset changes, those quoted fallbacks change with it.
        BasketPreset preset = BasketPresets.Get(s.Preset);
        // `Override` shows an empty `Initial` when the stored value is not finite, which is NaN
        // for an unset override. It sets `AllowEmpty` and `Engine` scope and appends the preset
        // value to the tooltip. For example, a NaN `ZInOverride` reads "" with the preset's zIn
        // quoted as the fallback.
        g.Fields.Add(Override($"{S}zIn", "zIn (sovrascrive il preset)", s.ZInOverride, preset.ZIn, 0.5, 6, SettingKind.Number, string.Empty,
            "|z| del cross sintetico oltre il quale si entra."));
        g.Fields.Add(Override($"{S}riskPerBasketPct", "Rischio per basket (sovrascrive il preset)", s.RiskPerBasketPctOverride, preset.RiskPerBasketPct, 0.01, 5, SettingKind.Number, "% dell'equity",
            "Perdita allo stop, in % dell'equity, su cui si calcola la size."));
        // The basket-count override is an int whose "unset" form is zero or below. It is mapped to
        // NaN so `Override` shows it empty; 3 stays 3. The value passes through the double path,
        // so it is formatted with `N` even though the kind is `Integer`.
        g.Fields.Add(Override($"{S}maxBaskets", "Basket aperti al massimo (sovrascrive il preset)", s.MaxBasketsOverride > 0 ? s.MaxBasketsOverride : double.NaN, preset.MaxBaskets, 1, 10, SettingKind.Integer, string.Empty,
            "Quanti basket possono essere aperti insieme."));
        g.Fields.Add(Override($"{S}tpPips", "Take-profit (sovrascrive il preset)", s.TpPipsOverride, preset.TpPips, 1, 500, SettingKind.Number, "pip di basket",
            "Take-profit di basket in pip lordi (somma delle due gambe)."));
        // For the add count, 0 is a real override (the range starts at 0), so only negative values
        // mean "unset". For example, -1 becomes NaN and reads empty, while 0 reads as zero.
        g.Fields.Add(Override($"{S}maxAdds", "Aggiunte al massimo (sovrascrive il preset)", s.MaxAddsOverride >= 0 ? s.MaxAddsOverride : double.NaN, preset.MaxAdds, 0, 5, SettingKind.Integer, string.Empty,
            "Aggiunte ammesse per basket quando averagingMode le consente."));
        g.Fields.Add(Override($"{S}zStop", "zStop (sovrascrive il preset)", s.ZStopOverride, preset.ZStop, 1, 10, SettingKind.Number, string.Empty,
            "|z| oltre il quale il basket si chiude in perdita. Deve superare zIn."));

        // `Choice` fields take enum names from `ToString()`. Each choices list must therefore
        // spell the enum members exactly (ignoring case) for the current value to map onto one of
        // them.
        g.Fields.Add(Choice($"{S}signalMode", "Segnale", s.SignalMode.ToString(), ["ZScoreSynthetic", "PipDivergence"], SettingScope.Engine,
            "ZScoreSynthetic (di fabbrica): |z| ≥ zIn sul cross sintetico. PipDivergence: divergenza in pip dall'ancora (dIn), come l'interfaccia Titany."));
        g.Fields.Add(Choice($"{S}exitMode", "Uscita", s.ExitMode.ToString(), ["First", "FixedPips", "ZReturn"], SettingScope.Engine,
            "First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip; ZReturn = solo |z| ≤ zOut."));
        g.Fields.Add(Choice($"{S}averagingMode", "Aggiunte", s.AveragingMode.ToString(), ["Off", "AddOnce", "Grid"], SettingScope.Engine,
            "Off di fabbrica; AddOnce ammette una sola aggiunta, Grid fino al massimo del preset. Moltiplicatore di lotto sempre 1,0 (niente martingala)."));
        // `tpMode` selects between the preset pips and `tpAtrMultiple`. The multiple field is
        // always present and editable, even when `tpMode` is `Pips`.
        g.Fields.Add(Choice($"{S}tpMode", "Take-profit", s.TpMode.ToString(), ["Pips", "AtrMultiple"], SettingScope.Engine,
            "Pips = TP del preset; AtrMultiple = tpAtrMultiple × ATR della gamba A."));
        g.Fields.Add(Number($"{S}tpAtrMultiple", "Multiplo ATR del TP", s.TpAtrMultiple, "× ATR", 0.1, 20, SettingScope.Engine,
            "Solo con tpMode = AtrMultiple."));
        // A two-way policy for baskets that derive the same synthetic cross; the tooltip quotes
        // baskets 4 and 5 as such a pair.
        g.Fields.Add(Choice($"{S}sameCrossPolicy", "Stesso cross sintetico", s.SameCrossPolicy.ToString(), ["Exclusive", "Half"], SettingScope.Engine,
            "I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size."));

        // The long window's range starts at 20, while the short window's range ends at 1999. The
        // largest long window can therefore still exceed the largest short window by one bar.
        g.Fields.Add(Integer($"{S}window", "Finestra", s.Window, "barre M15", 20, 2000, SettingScope.Engine,
            "Finestra di correlazione ρ_W e dello z-score del cross sintetico. Deve superare windowShort."));
        g.Fields.Add(Integer($"{S}windowShort", "Finestra corta", s.WindowShort, "barre M15", 5, 1999, SettingScope.Engine,
            "Finestra della correlazione breve ρ_20, che segnala una correlazione rotta di recente."));
        g.Fields.Add(Number($"{S}rhoMin", "Correlazione minima ρ_W", s.RhoMin, string.Empty, 0, 1, SettingScope.Engine,
            "|ρ_W| minimo, con il segno atteso, per entrare."));
        g.Fields.Add(Number($"{S}rhoShortMin", "Correlazione breve minima", s.RhoShortMin, string.Empty, 0, 1, SettingScope.Engine,
            "|ρ_20| minimo per entrare."));
        // The two half-life bounds have separate ranges: the minimum from 1 and the maximum from 2
        // bars. This lets the smallest legal maximum sit above the smallest legal minimum.
        g.Fields.Add(Number($"{S}halfLifeMinBars", "Half-life minima", s.HalfLifeMinBars, "barre", 1, 1000, SettingScope.Engine,
            "Half-life OLS dello spread sotto la quale non si entra (rumore)."));
        g.Fields.Add(Number($"{S}halfLifeMaxBars", "Half-life massima", s.HalfLifeMaxBars, "barre", 2, 5000, SettingScope.Engine,
            "Half-life sopra la quale non si entra (il ritorno alla media è troppo lento)."));
        g.Fields.Add(Integer($"{S}halfLifeRecalcHours", "Ricalcolo half-life ogni", s.HalfLifeRecalcHours, "ore", 1, 168, SettingScope.Engine,
            "Ogni quanto si ricalcola la half-life di un basket."));
        g.Fields.Add(Integer($"{S}atrPeriod", "Periodo ATR", s.AtrPeriod, "barre", 2, 500, SettingScope.Engine,
            "Periodo dell'ATR usato dal sizing a parità di volatilità."));
        g.Fields.Add(Integer($"{S}ewmaSpan", "Span EWMA", s.EwmaSpan, "barre", 2, 5000, SettingScope.Engine,
            "Span della volatilità EWMA del cross."));
        g.Fields.Add(Integer($"{S}trendPeriod", "Periodo del trend", s.TrendPeriod, "barre", 2, 500, SettingScope.Engine,
            "Periodo della forza del trend del cross (una feature del modello)."));

        // `zOut` may be 0, which means an exit only when z is exactly back at zero under
        // `ZReturn`.
        g.Fields.Add(Number($"{S}zOut", "zOut", s.ZOut, string.Empty, 0, 5, SettingScope.Engine,
            "|z| sotto il quale il basket è rientrato (uscita per convergenza)."));
        // `dIn` and `anchorBars` only matter under `PipDivergence`, but like `tpAtrMultiple` they
        // are always listed.
        g.Fields.Add(Number($"{S}dIn", "dIn (PipDivergence)", s.DIn, "pip", 1, 500, SettingScope.Engine,
            "Solo con signalMode = PipDivergence: divergenza in pip dall'ancora che apre un basket."));
        g.Fields.Add(Integer($"{S}anchorBars", "Barre fra due ancore", s.AnchorBars, "barre", 1, 2000, SettingScope.Engine,
            "Solo con signalMode = PipDivergence: ogni quante barre l'ancora si azzera."));
        g.Fields.Add(Number($"{S}gridStepZ", "Passo delle aggiunte", s.GridStepZ, "z", 0.05, 5, SettingScope.Engine,
            "|z| deve crescere di tanto dall'ultima entrata per un'aggiunta."));
        // The only read-only field in the catalogue. It has no bounds or `Scope`, and
        // `ReadOnlyReason` carries the text shown in place of an editor. Its `Initial` still
        // reflects the stored multiplier.
        g.Fields.Add(new SettingField
        {
            Path = $"{S}lotMultiplier", Label = "Moltiplicatore di lotto", Initial = N(s.LotMultiplier), Kind = SettingKind.Number,
            IsReadOnly = true, ReadOnlyReason = "nel bot vale sempre 1,0 (niente martingala); valori fino a 1,5 servono solo al test di falsificazione del backtest",
            Tooltip = "Moltiplicatore della size di ogni aggiunta."
        });
        // `rhoBreak` and `rhoBreakBars` work together: the correlation must stay below the
        // threshold for that many consecutive bar closes before the basket is closed.
        g.Fields.Add(Number($"{S}rhoBreak", "Correlazione rotta sotto", s.RhoBreak, "|ρ_20|", 0, 1, SettingScope.Engine,
            "|ρ_20| sotto questa soglia per rhoBreakBars barre chiude il basket aperto."));
        g.Fields.Add(Integer($"{S}rhoBreakBars", "Barre di correlazione rotta", s.RhoBreakBars, "barre", 1, 500, SettingScope.Engine,
            "Quante chiusure di barra di fila con la correlazione rotta prima di chiudere."));
        // The suffix's figure comes from 15-minute bars: 96 × 15 = 1440 minutes, which is 24
        // hours.
        g.Fields.Add(Integer($"{S}maxHoldingBars", "Durata massima", s.MaxHoldingBars, "barre (96 = 24 h)", 1, 5000, SettingScope.Engine,
            "Time-stop: oltre queste barre il basket si chiude comunque. Vale anche per i basket aperti."));

        g.Fields.Add(Number($"{S}slippagePipsPerLeg", "Slippage per gamba (backtest)", s.SlippagePipsPerLeg, "pip", 0, 10, SettingScope.Engine,
            "Usato dal backtest; il bot misura lo slippage reale di ogni ordine."));
        g.Fields.Add(Number($"{S}maxEffectiveLeverage", "Leva effettiva massima", s.MaxEffectiveLeverage, "×", 0.1, 30, SettingScope.Engine,
            "Nozionale complessivo del basket diviso l'equity, al massimo."));
        // The leverage is a whole number from 1 to 30. The tooltip's list of accepted values is
        // not enforced by the range, which allows any integer in between.
        g.Fields.Add(Integer($"{S}orderLeverage", "Leva degli ordini", s.OrderLeverage, "×", 1, 30, SettingScope.Engine,
            "Leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30: se lo strumento non la ammette si usa la più vicina consentita)."));
        // Worked example of the formula quoted: with zIn 2, a forecast-to-average ratio of 1.5,
        // min 0.5 and max 1.2, the clamp gives 1.2 and the effective zIn is 2.4.
        g.Fields.Add(Number($"{S}volScaleMin", "Scala di volatilità minima", s.VolScaleMin, "×", 0.1, 5, SettingScope.Engine,
            "zIn effettivo = zIn × clamp(σ prevista / σ media 30 g, volScaleMin, volScaleMax)."));
        g.Fields.Add(Number($"{S}volScaleMax", "Scala di volatilità massima", s.VolScaleMax, "×", 0.1, 5, SettingScope.Engine,
            "Vedi la scala minima."));
        g.Fields.Add(Integer($"{S}volAverageDays", "Media di volatilità su", s.VolAverageDays, "giorni", 1, 365, SettingScope.Engine,
            "Giorni della σ media con cui si confronta la previsione."));
        g.Fields.Add(Number($"{S}mlMinProbability", "Probabilità minima del cancello ML", s.MlMinProbability, string.Empty, 0, 1, SettingScope.Engine,
            "Con il cancello ML attivo, sotto questa p_ML non si entra."));
        g.Fields.Add(Integer($"{S}legTimeoutSec", "Timeout della gamba", s.LegTimeoutSec, "secondi", 1, 120, SettingScope.Engine,
            "Attesa dell'esito di una gamba prima di lasciarla nel registro degli ordini e mettere il basket in attesa."));
        g.Fields.Add(Integer($"{S}clockSkewMaxSeconds", "Scarto massimo dell'orologio", s.ClockSkewMaxSeconds, "secondi", 1, 300, SettingScope.Engine,
            "Oltre questo scarto fra l'orologio locale e quello di eToro le entrate si bloccano."));
        // The only strategy field with `Restart` scope besides the pair codes, because it changes
        // which instruments are read.
        g.Fields.Add(Bool($"{S}preferDirectCross", "Legge anche i cross diretti", s.PreferDirectCross, SettingScope.Restart,
            "Legge anche le quotazioni dei cross diretti (EURCHF, EURCAD…) quando eToro li quota. Cambia gli strumenti del motore: lo riavvia."));

        // A second pass over the same baskets adds the editable pair codes. It runs after all
        // threshold fields, so the codes come last in the advanced group.
        for (int i = 0; i < s.Baskets.Count; i++)
        {
            BasketDefinition b = s.Baskets[i];
            // Paths use the zero-based index and labels the one-based number. For example, `i` = 0
            // gives path "strategy:baskets[0].a" with label "Basket 1: coppia A".
            g.Fields.Add(Pair($"{S}baskets[{i}].a", $"Basket {i + 1}: coppia A", b.A));
            g.Fields.Add(Pair($"{S}baskets[{i}].b", $"Basket {i + 1}: coppia B", b.B));
        }

        return g;
    }

    /// <summary>
    /// Builds one pair-code field as plain text with `Restart` scope. It does not set `AllowEmpty`,
    /// so an empty code gets whatever the `SettingField` default allows.
    /// </summary>
    private static SettingField Pair(string path, string label, string value) =>
        new()
        {
            Path = path, Label = label, Initial = value, Kind = SettingKind.Text, Scope = SettingScope.Restart,
            Tooltip = "Codice a sei lettere della coppia (es. EURUSD). Le due coppie di un basket devono avere una valuta "
                      + "in comune: il cross sintetico e il verso delle gambe sono derivati. Cambiarla è rifiutato con basket "
                      + "aperti o ordini in sospeso e riavvia il motore."
        };

    /// <summary>
    /// The settings object is read once into `t`, and every field's initial value comes from it.
    /// All fields except the chat id carry `Immediate` scope.
    /// </summary>
    private static SettingGroup Telegram(BotConfig config)
    {
        TelegramOptions t = config.Notifications.Telegram;
        return new SettingGroup("telegram", "Notifiche Telegram",
            "Stato ogni ora, eventi, riepilogo giornaliero e comandi dalla chat autorizzata. Il token del bot si inserisce "
            + "qui sotto e resta cifrato; ogni cambio vale subito.", SettingTarget.Config)
        {
            Fields = {
                Bool("notifications.telegram.enabled", "Telegram attivo", t.Enabled, SettingScope.Immediate,
                    "Acceso, con un token e un chat id, il bot manda le notifiche alla chat indicata e ne accetta i comandi."),
                new SettingField
                {
                    Path = "notifications.telegram.chatId", Label = "Chat id", Initial = t.ChatId, Kind = SettingKind.Text,
                    AllowEmpty = true,
                    Tooltip = "L'id numerico della chat (scrivi al bot @userinfobot per conoscere il tuo). Solo questa chat "
                              + "riceve i messaggi e può dare comandi."
                },
                Bool("notifications.telegram.hourlyStatus", "Stato ogni ora", t.HourlyStatus, SettingScope.Immediate,
                    "Allo scoccare di ogni ora UTC: equity, P&L, basket aperti, orfane, drawdown, prossimo evento, stato API."),
                Bool("notifications.telegram.eventAlerts", "Eventi", t.EventAlerts, SettingScope.Immediate,
                    "Apertura e chiusura dei basket, ordini risolti, kill-switch, equity stop, recupero, errori persistenti. Gli allarmi partono comunque."),
                Integer("notifications.telegram.dailySummaryUtcHour", "Riepilogo giornaliero alle", t.DailySummaryUtcHour,
                    "ora UTC (−1 = spento)", -1, 23, SettingScope.Immediate,
                    "P&L del giorno, numero di basket, win rate, costi, drawdown."),
                Bool("notifications.telegram.commands", "Comandi dalla chat", t.Commands, SettingScope.Immediate,
                    "/stato, /posizioni, /storico 7d, /pausa, /riprendi, /chiudi <basket>, /kill CONFERMO, /reset <motivazione>. Ogni comando finisce nel ledger.")
            }
        };
    }

    /// <summary>
    /// Display-only preferences. The currency choices come from `UiOptions.Currencies`, so adding a
    /// currency there adds it here. `Choice` maps the stored value onto the list's spelling,
    /// ignoring case.
    /// </summary>
    private static SettingGroup Interface(BotConfig config) =>
        new("interfaccia", "Interfaccia",
            "Come l'interfaccia mostra le cose. Niente qui cambia quello che il bot fa. Gli orologi usano il fuso del browser.",
            SettingTarget.Config)
        {
            Fields = {
                Choice("ui.displayCurrency", "Valuta di visualizzazione", config.Ui.DisplayCurrency, UiOptions.Currencies, SettingScope.Immediate,
                    "La valuta in cui l'interfaccia mostra gli importi. I tassi vengono dalle quotazioni eToro già in polling; ogni importo convertito "
                    + "porta nel tooltip il valore in USD e il tasso usato. Ledger, baskets.csv, Telegram e ogni decisione restano in USD."),
                Choice("ui.theme", "Tema", config.Ui.Theme, ["dark", "light"], SettingScope.Immediate,
                    "Palette scura (predefinita) o chiara."),
                Bool("ui.navExpanded", "Barra di navigazione aperta", config.Ui.NavExpanded, SettingScope.Immediate,
                    "Se la barra a sinistra parte con le etichette o con le sole icone. Il pulsante del menu la apre e la chiude comunque.")
            }
        };

    /// <summary>
    /// Logging settings with `Immediate` scope. The stored level is trimmed and lower-cased before
    /// `Choice`, because `Choice` ignores case but not surrounding spaces: " Info " becomes "info"
    /// and matches. For the file size, 0 is the documented "no rotation" value.
    /// </summary>
    private static SettingGroup Logging(BotConfig config) =>
        new("log", "Log",
            "Il log dell'applicazione. Il ledger delle decisioni e dei basket sta in data/ledger e non si configura. Ogni cambio vale subito.",
            SettingTarget.Config)
        {
            Fields = {
                Choice("logging.level", "Dettaglio del log", config.Logging.Level.Trim().ToLowerInvariant(),
                    ["trace", "debug", "info", "warn", "error", "none"], SettingScope.Immediate,
                    "'info' basta: ogni rifiuto che impedisce un ordine viene scritto a questo livello o sopra, con il basket e il motivo esatto."),
                Integer("logging.maxFileSizeMb", "Dimensione massima del log", config.Logging.MaxFileSizeMb, "MB (0 = nessuna rotazione)", 0, 4096, SettingScope.Immediate,
                    "Superata questa dimensione il file viene ruotato: selvedex.1.log, selvedex.2.log e così via."),
                Integer("logging.maxFiles", "File di log conservati", config.Logging.MaxFiles, "file ruotati", 1, 500, SettingScope.Immediate,
                    "Quanti file ruotati tenere prima di cancellare il più vecchio."),
                Integer("logging.statusLines", "Righe di attività in dashboard", config.Logging.StatusLines, "righe", 20, 2000, SettingScope.Immediate,
                    "Quante righe tiene la striscia di attività della dashboard (al più 2000, quante ne tiene il browser). Vale subito, anche nelle pagine già aperte."),
                Integer("logging.bufferedLines", "Righe tenute in memoria", config.Logging.BufferedLines, "righe", 100, 200000, SettingScope.Immediate,
                    "Quante righe tiene la pagina Log, ed è anche quante la dashboard ne può recuperare quando la apri; il resto della striscia si riempie con le righe nuove. Il file su disco resta completo comunque.")
            }
        };

    // ---- field helpers -------------------------------------------------------

    private static SettingField Bool(string path, string label, bool value, SettingScope scope, string tooltip) =>
        new() { Path = path, Label = label, Initial = B(value), Kind = SettingKind.Boolean, Scope = scope, Tooltip = tooltip };

    /// <summary>
    /// `Initial` becomes the list's own spelling of the value when one matches ignoring case;
    /// otherwise the raw value is kept rather than replaced. For example, "DARK" against ["dark",
    /// "light"] gives "dark", while "blue" stays "blue".
    /// </summary>
    private static SettingField Choice(string path, string label, string value, IReadOnlyList<string> choices, SettingScope scope, string tooltip) =>
        new()
        {
            Path = path, Label = label, Initial = choices.FirstOrDefault(c => c.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value,
            Kind = SettingKind.Choice, Choices = choices, Scope = scope, Tooltip = tooltip
        };

    /// <summary>
    /// The common builder for double fields: formats with `N` and copies the suffix and both bounds
    /// unchanged.
    /// </summary>
    private static SettingField Number(string path, string label, double value, string suffix, double min, double max, SettingScope scope, string tooltip) =>
        new() { Path = path, Label = label, Initial = N(value), Kind = SettingKind.Number, Suffix = suffix, Minimum = min, Maximum = max, Scope = scope, Tooltip = tooltip };

    /// <summary>
    /// The same shape as `Number` for whole numbers, with the value formatted by `I` and `Kind` set
    /// to `Integer`.
    /// </summary>
    private static SettingField Integer(string path, string label, int value, string suffix, int min, int max, SettingScope scope, string tooltip) =>
        new() { Path = path, Label = label, Initial = I(value), Kind = SettingKind.Integer, Suffix = suffix, Minimum = min, Maximum = max, Scope = scope, Tooltip = tooltip };

    /// <summary>An override that reads empty when the preset value applies (NaN in <see cref="BasketStrategyConfig"/>).</summary>
    private static SettingField Override(string path, string label, double value, double presetValue, double min, double max,
        SettingKind kind, string suffix, string what) =>
        new()
        {
            Path = path, Label = label, Initial = double.IsFinite(value) ? N(value) : string.Empty, Kind = kind, Suffix = suffix,
            Minimum = min, Maximum = max, AllowEmpty = true, Scope = SettingScope.Engine,
            Tooltip = what + " Vuoto = il valore del preset (" + N(presetValue) + "). Vale per i basket nuovi."
        };
}
