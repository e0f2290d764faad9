/*
 * Builds the ordered list of setting groups shown on the Configuration card by reading values from
 * a BotConfig and a caller-supplied strategy name. Build calls one private builder per group:
 * strategy, sizing, protection, frequency, engine and logging. Each builder creates a SettingGroup
 * and fills its Fields with SettingField entries. Each entry pairs a config path with a label, a
 * rendered initial value, a kind, optional bounds, suffix or choices, and an Italian tooltip. The
 * builders share nothing but the config passed in, and the order of the returned list is fixed by
 * Build. Strategy parameters are read through the Number helper, which falls back to built-in
 * defaults when a key or the whole symbol is missing.
 */
using System.Globalization;
using Selvedex.Bot.Configuration;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The settings shown on the Configuration card, built from the loaded
/// configuration.
///
/// This is a catalogue rather than a mirror of the JSON shape: only the
/// settings an operator realistically needs to read or change are listed.
/// Execution plumbing is either locked or left to the file, and "how this
/// value should be chosen is settled by measurement" is exactly the kind of
/// note that has to travel with a field, because changing that field
/// silently changes the bot.
/// </summary>
public static class SettingsCatalogue
{
    /// <summary>
    /// Returns the groups in a fixed order. strategyName is not checked here: it goes straight into
    /// the read-only Strategia field, so whatever string the caller supplies is what that field
    /// shows.
    /// </summary>
    public static IReadOnlyList<SettingGroup> Build(BotConfig config, string strategyName)
    {
        // Only config is guarded. Every builder dereferences it through config.Risk,
        // config.Engine, config.Logging or config.EnabledSymbols, so without this check a null
        // would surface as a NullReferenceException inside one builder instead of at the entry
        // point.
        ArgumentNullException.ThrowIfNull(config);

        // A collection expression converted to IReadOnlyList; the line order here is the order of
        // groups in the returned list, so moving a line reorders the groups.
        return
        [
            Strategy(config, strategyName),
            Sizing(config),
            Protection(config),
            Frequency(config),
            Engine(config),
            Logging(config),
        ];
    }

    /// <summary>The numbers that decide when the bot buys and when it sells.</summary>
    private static SettingGroup Strategy(BotConfig config, string strategyName)
    {
        // Built with Fields.Add statements rather than an object initializer, so each field below
        // can use the symbol and prefix locals computed first.
        var group = new SettingGroup(
            "Strategia",
            "I numeri che decidono quando comprare e quando vendere. Sono stati scelti "
          + "misurando su due dataset indipendenti: cambiarli cambia il comportamento del bot.");

        // The first enabled symbol, or null when none is enabled. With null, the Asset field shows
        // 'BTC/USD' and every tuning parameter shows the fallback passed to Number, so the group
        // still gets a full set of values instead of throwing.
        var symbol = config.EnabledSymbols.FirstOrDefault();
        // The four tuning-parameter paths below (period, band, stopPct, cvdThreshold) are built
        // from this prefix, so they always address index 0 of the symbols array.
        const string prefix = "symbols[0].parameters";

        // Read-only. The value is symbol?.Symbol, and the ?? covers both a missing symbol and a
        // symbol whose Symbol is null. ReadOnlyReason carries the sentence giving the reason the
        // field is locked.
        group.Fields.Add(new SettingField
        {
            Path = "symbols[0].symbol",
            Label = "Asset",
            Initial = symbol?.Symbol ?? "BTC/USD",
            Kind = SettingKind.Text,
            IsReadOnly = true,
            ReadOnlyReason = "la strategia è tarata e verificata su BTC/USD. Su un altro asset "
                           + "i 100 giorni di media e la banda del 2% non hanno alcuna validazione alle spalle.",
            Tooltip = """
                Lo strumento su cui opera il bot.

                BTC/USD è stato scelto perché ha tredici anni di storia liquida su più exchange indipendenti — che è ciò che rende verificabile la strategia — perché il mercato è aperto 24/7 (niente gap di apertura, niente regola PDT) e perché è frazionabile, quindi anche un conto piccolo può dimensionare con precisione.

                ETH è stato rimosso: i suoi parametri erano copiati da quelli di BTC e non erano mai stati validati su dati ETH.
                """,
        });

        // Also read-only. Unlike every other field, its Initial comes from the caller's
        // strategyName rather than from config.
        group.Fields.Add(new SettingField
        {
            Path = "symbols[0].strategy",
            Label = "Strategia",
            Initial = strategyName,
            Kind = SettingKind.Text,
            IsReadOnly = true,
            ReadOnlyReason = "ne esiste una sola. Le altre sono state cancellate, non disattivate.",
            Tooltip = """
                Il modello che genera i segnali.

                'trend-filter' compra quando il prezzo sta sopra la media a 100 giorni di una certa percentuale, e vende quando scende sotto della stessa percentuale. Nient'altro: nessun trailing stop, nessun target, nessun filtro di volatilità.

                Sette modelli più elaborati sono stati scritti e misurati prima di questo. Tutti hanno perso, o contro il mercato o contro il semplice comprare e tenere.
                """,
        });

        // Integer parameter read through Number. If Parameters has no 'period' entry, or there is
        // no enabled symbol, the field shows the formatted fallback 100; otherwise it shows the
        // stored value. The editable range is 5 to 400.
        group.Fields.Add(new SettingField
        {
            Path = $"{prefix}.period",
            Label = "Media mobile",
            Initial = Number(symbol, "period", 100, SettingKind.Integer),
            Kind = SettingKind.Integer,
            Suffix = "giorni",
            Minimum = 5,
            Maximum = 400,
            Tooltip = """
                Su quanti giorni si calcola la media che separa 'dentro' da 'fuori'.

                100 non è il valore migliore su un singolo file: è l'unico che batte il comprare e tenere su ENTRAMBI i dataset di verifica. La media a 120 giorni rende molto di più su Bitstamp (+18,6 punti) ma perde su Binance (−2,2): è taratura sul campione.

                Se lo abbassi a 50: il bot reagisce prima ai cambi di direzione, ma entra e esce molto più spesso e paga più commissioni sui falsi segnali.
                Se lo alzi a 200: molte meno operazioni, ma esce dai ribassi troppo tardi. Misurato: −7,2 punti di rendimento annuo su Bitstamp e −6,9 su Binance.
                """,
        });

        // The fallback here is the fraction 0.02, matching the 2% band the tooltip quotes. Minimum
        // and Maximum (0 to 50) are written in the units of the '%' suffix. stopPct below follows
        // the same convention, with 0.35 standing for the 35% it describes.
        group.Fields.Add(new SettingField
        {
            Path = $"{prefix}.band",
            Label = "Banda di isteresi",
            Initial = Number(symbol, "band", 0.02, SettingKind.Percent),
            Kind = SettingKind.Percent,
            Suffix = "%",
            Minimum = 0,
            Maximum = 50,
            Tooltip = """
                Quanto il prezzo deve superare la media prima che il bot agisca.

                Si compra a +2% sopra la media e si vende a −2% sotto. Non è un filtro di qualità: è isteresi, serve a impedire che un prezzo appoggiato esattamente sulla media generi un'operazione ogni due giorni. Sui tredici anni dimezza il numero di scambi lasciando il rendimento dov'era.

                Se la porti a 0: il bot reagisce immediatamente al passaggio della media, ma il numero di operazioni raddoppia e con esso le commissioni.
                Se la porti a 6%: circa un terzo delle operazioni, ingressi e uscite più tardi. Il rendimento cala poco, il numero di falsi segnali molto.
                """,
        });

        // The range 1 to 90 overlaps the 1 to 99 range of 'Distanza massima dello stop' in the
        // Protection group. Nothing in this catalogue ties the two fields together, although that
        // field's tooltip requires it to stay above this one.
        group.Fields.Add(new SettingField
        {
            Path = $"{prefix}.stopPct",
            Label = "Stop di emergenza",
            Initial = Number(symbol, "stopPct", 0.35, SettingKind.Percent),
            Kind = SettingKind.Percent,
            Suffix = "% sotto l'ingresso",
            Minimum = 1,
            Maximum = 90,
            Tooltip = """
                Rete di sicurezza per un crollo improvviso, NON il controllo del rischio.

                Il vero controllo del rischio è l'uscita sotto la media: questo stop esiste solo per il caso in cui il prezzo salti così in basso, così in fretta, che aspettare la chiusura della barra sarebbe peggio.

                È volutamente lontano. Se lo stringi al 10%, uno stormo di oscillazioni normali su BTC lo colpirà: il bot venderà, e poi dovrà aspettare un nuovo attraversamento della media per rientrare, ricomprando spesso più in alto di dove ha venduto. È esattamente il meccanismo con cui il modello precedente trasformava le oscillazioni in perdite realizzate e rendeva un sesto del mercato.
                """,
        });

        // Plain SettingKind.Number with fallback 0, which the tooltip defines as disabled. A
        // configured value replaces the 0 through Number, exactly like the other parameters.
        group.Fields.Add(new SettingField
        {
            Path = $"{prefix}.cvdThreshold",
            Label = "Filtro di order flow (CVD)",
            Initial = Number(symbol, "cvdThreshold", 0, SettingKind.Number),
            Kind = SettingKind.Number,
            Minimum = 0,
            Maximum = 3,
            Tooltip = """
                Richiede che anche il flusso degli ordini sia rialzista prima di comprare. 0 = disattivato.

                Il Cumulative Volume Delta misura quanto del volume è stato mosso da compratori aggressivi rispetto ai venditori aggressivi. L'idea è non comprare un rialzo che in realtà stanno vendendo.

                È disattivato perché è stato misurato e peggiora QUESTA strategia, in modo monotono: su nove anni di dati con il volume taker il Calmar scende da 0,71 (disattivato) a 0,66 (soglia 0,3) a 0,64 (soglia 0,6). Serviva al modello precedente, che operava di rado e poteva permettersi di aspettare conferma; qui ogni barra passata ad aspettare è una barra che non compone.

                Il valore resta calcolato, visibile nel pannello Strategie e registrato nei log.
                """,
        });

        return group;
    }

    /// <summary>How much of the account each new position is allowed to use.</summary>
    private static SettingGroup Sizing(BotConfig config) =>
        new("Quanto puntare", "Quanta parte del conto impegnare a ogni ingresso.")
        {
            Fields =
            {
                new SettingField
                {
                    // The sizing fields read config.Risk directly, so unlike the strategy
                    // parameters they have no fallback, and each value is formatted with the same
                    // SettingKind as its field. The surrounding Fields = { ... } is a collection
                    // initializer: it calls Add on the collection the SettingGroup constructor
                    // already created rather than assigning a new one.
                    Path = "risk.stakePct",
                    Label = "Percentuale del saldo per operazione",
                    Initial = SettingField.Format(config.Risk.StakePct, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "% (0 = decide il bot)",
                    Minimum = 0,
                    Maximum = 100,
                    Tooltip = """
                        Quanto del saldo impegnare a ogni ingresso.

                        È a 100% perché questa strategia compete con il comprare e tenere: senza leva (Alpaca sulle crypto è solo spot) chi è investito a metà non può, per aritmetica, tenere il passo di chi è investito per intero. Ogni frazione inferiore perde la gara in partenza.

                        Se la porti al 50%: rendimento circa dimezzato, drawdown circa dimezzato. È una scelta legittima se il 74% di drawdown massimo storico ti sembra troppo.
                        Se la porti a 0: torna a decidere il bot, dimensionando sul rischio fino allo stop (vedi 'Rischio per operazione').

                        Attenzione: con un valore impostato, la convinzione della strategia non riduce più la dimensione, e lo stop protegge ma non dimensiona.
                        """,
                },
                new SettingField
                {
                    Path = "risk.stakeAmount",
                    Label = "Importo massimo per operazione",
                    Initial = SettingField.Format(config.Risk.StakeAmount, SettingKind.Number),
                    Kind = SettingKind.Number,
                    Suffix = "(0 = nessun tetto)",
                    Minimum = 0,
                    Maximum = 100_000_000,
                    Tooltip = """
                        Tetto in valuta sull'importo impegnato a ogni ingresso. 0 = nessun tetto.

                        Combinato con la percentuale qui sopra: si usa la percentuale, ma senza mai superare questo importo. Con 20% e 5.000, su un conto da 100.000 impegna 5.000 (non 20.000); su un conto da 10.000 impegna 2.000.

                        Da solo (percentuale a 0): diventa un importo fisso, uguale a ogni operazione indipendentemente da quanto è cresciuto o calato il conto. Utile per limitare l'esposizione in valore assoluto mentre si prova il bot dal vivo.
                        """,
                },
                new SettingField
                {
                    Path = "risk.maxRiskPerTradePct",
                    Label = "Rischio per operazione",
                    Initial = SettingField.Format(config.Risk.MaxRiskPerTradePct, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "% dell'equity",
                    Minimum = 0.01,
                    Maximum = 25,
                    Tooltip = """
                        Criterio di riserva: si usa solo se la percentuale del saldo è a 0.

                        In quel caso il bot calcola la quantità in modo che, se il prezzo arriva allo stop, la perdita sia questa frazione del conto. Con il 5% e uno stop distante il 35%, la posizione vale circa il 14% del conto.

                        La differenza rispetto alla percentuale fissa: con questo criterio ogni operazione perde più o meno lo stesso importo quando va male, ma la dimensione cambia da un'operazione all'altra. Con la percentuale fissa la dimensione è sempre uguale, e un'operazione con stop lontano può perdere molto più di una con stop vicino.
                        """,
                },
                new SettingField
                {
                    Path = "risk.maxPositionNotionalPct",
                    Label = "Posizione massima",
                    Initial = SettingField.Format(config.Risk.MaxPositionNotionalPct, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "% dell'equity",
                    Minimum = 1,
                    Maximum = 100,
                    Tooltip = """
                        Tetto assoluto su quanto può valere una singola posizione.

                        Agisce DOPO la percentuale del saldo: è l'ultima parola. Se chiedi di puntare il 100% ma questo è al 50%, l'applicazione non parte — preferisce un errore al silenzio di una dimensione tagliata che non hai chiesto.

                        Con un solo asset e stake pieno la posizione È il portafoglio, quindi abbassarlo significa restare parzialmente liquidi: meno rendimento, senza guadagnare protezione. La protezione la dà l'uscita sotto la media, non il restare a metà.
                        """,
                },
            },
        };

    /// <summary>The limits that stop the bot rather than size it.</summary>
    private static SettingGroup Protection(BotConfig config) =>
        new("Protezioni", "I limiti che fermano il bot quando qualcosa va storto.")
        {
            Fields =
            {
                new SettingField
                {
                    // Minimum 0.1 rather than 0 keeps the kill-switch threshold above zero within
                    // this field's bounds. Maximum 100 corresponds to the whole session equity, in
                    // the same percent units as the suffix.
                    Path = "risk.maxDailyLossPct",
                    Label = "Perdita giornaliera che ferma tutto",
                    Initial = SettingField.Format(config.Risk.MaxDailyLossPct, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "%",
                    Minimum = 0.1,
                    Maximum = 100,
                    Tooltip = """
                        Il kill switch. Se l'equity scende di questa percentuale rispetto all'apertura della sessione, il bot chiude tutto e non riapre fino al giorno dopo.

                        È al 25% e non al 2% come vorrebbe un manuale di trading intraday: su BTC un −20% in un giorno è successo più volte, e non è una ragione per liquidare. Un valore troppo stretto qui non protegge, garantisce solo di vendere sul minimo e restare fuori durante il rimbalzo.

                        Se lo porti al 5%: il bot verrà fermato più volte l'anno da giornate che poi si sono riprese, e ogni volta salterà la ripresa.
                        """,
                },
                new SettingField
                {
                    Path = "risk.maxStopDistancePct",
                    Label = "Distanza massima dello stop",
                    Initial = SettingField.Format(config.Risk.MaxStopDistancePct, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "%",
                    Minimum = 1,
                    Maximum = 99,
                    Tooltip = """
                        Rifiuta un ingresso se lo stop richiesto è più lontano di così.

                        Protegge da un errore di configurazione: uno stop assurdo produrrebbe una posizione assurda. Deve restare sopra lo 'Stop di emergenza' della strategia, altrimenti ogni ingresso viene rifiutato con 'stop troppo lontano' e il bot non opera mai — senza che sia ovvio il perché.
                        """,
                },
                new SettingField
                {
                    Path = "risk.maxRelativeSpread",
                    Label = "Spread massimo accettato",
                    Initial = SettingField.Format(config.Risk.MaxRelativeSpread, SettingKind.Percent),
                    Kind = SettingKind.Percent,
                    Suffix = "% (0 = nessun controllo)",
                    Minimum = 0,
                    Maximum = 10,
                    Tooltip = """
                        Non invia ordini se la forbice fra denaro e lettera è più larga di così.

                        Uno spread anomalo di solito significa mercato sottile o dati vecchi: entrare in quel momento significa pagare la differenza. Su BTC lo spread normale è di pochi punti base, quindi 0,15% lascia passare tutto tranne le anomalie.

                        Se lo stringi troppo, il bot salterà ingressi validi nei momenti di volatilità — che sono esattamente i momenti in cui la strategia vuole entrare.
                        """,
                },
                new SettingField
                {
                    Path = "risk.minOrderNotional",
                    Label = "Ordine minimo",
                    Initial = SettingField.Format(config.Risk.MinOrderNotional, SettingKind.Number),
                    Kind = SettingKind.Number,
                    Minimum = 1,
                    Maximum = 1_000_000,
                    Tooltip = """
                        Sotto questo controvalore l'ordine non viene inviato.

                        Un ordine da pochi euro paga in commissioni e slippage una frazione sproporzionata del proprio valore. Serve anche a evitare che un errore di calcolo mandi al broker un ordine da zero virgola.
                        """,
                },
            },
        };

    /// <summary>How often the bot is allowed to act. Mostly a safety net here.</summary>
    private static SettingGroup Frequency(BotConfig config) =>
        new("Frequenza", "Quante operazioni il bot può fare. A 0 non c'è limite: a fermarlo è la strategia, non un contatore.")
        {
            Fields =
            {
                new SettingField
                {
                    // The Frequency fields are integers rendered with
                    // ToString(CultureInfo.CurrentCulture) rather than SettingField.Format. In
                    // each of them 0 means no limit or no wait, which is why every Minimum in this
                    // group is 0.
                    Path = "risk.maxOpenPositions",
                    Label = "Posizioni contemporanee",
                    Initial = config.Risk.MaxOpenPositions.ToString(CultureInfo.CurrentCulture),
                    Kind = SettingKind.Integer,
                    Suffix = "(0 = nessun limite)",
                    Minimum = 0,
                    Maximum = 1000,
                    Tooltip = """
                        Quante posizioni possono essere aperte nello stesso momento. 0 = nessun limite.

                        Con un solo asset configurato il numero resta comunque 1: il risk engine rifiuta un secondo ingresso sullo stesso strumento ('already in position'), e con il saldo impegnato al 100% una seconda posizione non avrebbe con cosa aprirsi. Questo limite torna a contare solo aggiungendo altri asset.
                        """,
                },
                new SettingField
                {
                    Path = "risk.maxTradesPerDay",
                    Label = "Operazioni al giorno",
                    Initial = config.Risk.MaxTradesPerDay.ToString(CultureInfo.CurrentCulture),
                    Kind = SettingKind.Integer,
                    Suffix = "(0 = nessun limite)",
                    Minimum = 0,
                    Maximum = 100_000,
                    Tooltip = """
                        Quanti ingressi il bot può fare in una sessione. 0 = nessun limite.

                        Sulla configurazione attuale il modello cambia stato circa cinque volte l'anno, quindi un limite giornaliero non morde mai. Serviva come rete contro un bug: un ciclo che riapre la stessa posizione mille volte costa mille commissioni. Con 0 quella rete non c'è più.

                        Il kill switch sulla perdita giornaliera resta attivo e non è toccato da questo.
                        """,
                },
                new SettingField
                {
                    Path = "risk.minSecondsBetweenEntries",
                    Label = "Attesa fra due ingressi",
                    Initial = config.Risk.MinSecondsBetweenEntries.ToString(CultureInfo.CurrentCulture),
                    Kind = SettingKind.Integer,
                    Suffix = "secondi (0 = nessuna attesa)",
                    Minimum = 0,
                    Maximum = 86_400,
                    Tooltip = """
                        Tempo minimo fra due ingressi sullo stesso strumento. 0 = nessuna attesa.

                        È un antirimbalzo: impedisce che un prezzo che oscilla attorno a una soglia generi una raffica di ordini. Con la banda di isteresi già attiva sulla strategia, questo secondo freno è quasi sempre superfluo.
                        """,
                },
            },
        };

    /// <summary>How the bot talks to the broker, and how fast it works.</summary>
    private static SettingGroup Engine(BotConfig config)
    {
        // Engine mixes field kinds, and each kind's Initial is produced differently. Choices take
        // the raw config string and integers use culture-aware ToString. The limit offset goes
        // through SettingField.Format, and the dry-run flag becomes 'sì' or 'no'.
        var group = new SettingGroup("Motore", "Come il bot parla con il broker e con che ritmo lavora.");

        // Initial is config.Engine.TimeFrame verbatim, and this code does not compare it with the
        // five listed Choices. The field is locked; its ReadOnlyReason quotes the 5-minute and
        // 1-minute profit factors.
        group.Fields.Add(new SettingField
        {
            Path = "engine.timeFrame",
            Label = "Barre",
            Initial = config.Engine.TimeFrame,
            Kind = SettingKind.Choice,
            Choices = ["1Min", "5Min", "15Min", "1Hour", "1Day"],
            IsReadOnly = true,
            ReadOnlyReason = "sotto i 15 minuti la strategia perde, e non per colpa delle commissioni: "
                           + "misurata a costo zero, a 5 minuti il profit factor è 0,78 e a 1 minuto è 0,30.",
            Tooltip = """
                L'ampiezza delle barre su cui la strategia decide.

                Giornaliero. Misurato sugli stessi dati con le stesse regole, il profit factor scende così: 1 giorno 5,54 · 4 ore 1,84 · 1 ora 1,27 · 15 minuti 1,03 · 5 minuti 0,25 · 1 minuto 0,28. Sotto 1 si perde.

                Il crollo non dipende dai costi: ripetendo la misura a commissioni ZERO — un limite che nessun exchange può battere — a 5 minuti si perde comunque. Sotto i quindici minuti il prezzo non contiene informazione direzionale che questo modello sappia usare: è rumore, e pagarlo meno non lo rende segnale.
                """,
        });

        // Minimum 0 allows warm-up below the 'Media mobile' period, and no link between the two
        // fields exists here. Worked example: with period 100 and 220 warm-up bars, 120 bars of
        // margin remain before the average would be short of history.
        group.Fields.Add(new SettingField
        {
            Path = "engine.warmupBars",
            Label = "Barre di riscaldamento",
            Initial = config.Engine.WarmupBars.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "barre",
            Minimum = 0,
            Maximum = 5000,
            Tooltip = """
                Quante barre storiche scaricare all'avvio per far partire la strategia già pronta.

                Servono almeno tante barre quanto la media mobile, altrimenti il bot resta cieco per cento giorni prima di poter decidere. 220 per una media a 100 danno margine abbondante.

                Se lo porti sotto il periodo della media, all'avvio vedrai 'warm-up' nel pannello Strategie e il bot non opererà finché non avrà accumulato abbastanza barre dal vivo.
                """,
        });

        // Free choice between the literal strings 'market' and 'limit'. Initial passes through
        // unchanged, so its spelling and casing are whatever the config holds.
        group.Fields.Add(new SettingField
        {
            Path = "engine.entryOrderType",
            Label = "Tipo di ordine",
            Initial = config.Engine.EntryOrderType,
            Kind = SettingKind.Choice,
            Choices = ["market", "limit"],
            Tooltip = """
                Come vengono inviati gli ordini di ingresso.

                'limit' invia un ordine con un prezzo massimo, leggermente sopra il mercato (vedi lo scarto qui sotto): protegge da un'esecuzione a un prezzo molto peggiore del previsto, al rischio di non essere eseguito se il prezzo scappa.

                'market' viene sempre eseguito, ma paga qualunque prezzo trovi. Su un asset liquido come BTC la differenza è piccola; su un mercato sottile può essere grande.
                """,
        });

        // Expressed in basis points and formatted as SettingKind.Number, not Percent. The value 8
        // stays 8 and, per the suffix (100 = 1%), means 0.08%, so the bounds 0 to 500 span 0% to
        // 5% beyond the market price.
        group.Fields.Add(new SettingField
        {
            Path = "engine.limitOffsetBps",
            Label = "Scarto dell'ordine limite",
            Initial = SettingField.Format(config.Engine.LimitOffsetBps, SettingKind.Number),
            Kind = SettingKind.Number,
            Suffix = "punti base (100 = 1%)",
            Minimum = 0,
            Maximum = 500,
            Tooltip = """
                Di quanto il prezzo limite viene messo oltre il mercato, per farsi eseguire.

                8 punti base sono lo 0,08%: abbastanza per attraversare la forbice e prendere liquidità senza inseguire.

                Se lo porti a 0, l'ordine resterà spesso ineseguito e il bot perderà l'ingresso. Se lo alzi molto, l'ordine si comporta come un ordine a mercato.
                """,
        });

        // The lower bound is 5 seconds, while the tooltip advises staying at 10 or above. Values 5
        // through 9 therefore fall inside the range but are the ones the tooltip warns consume the
        // request limit.
        group.Fields.Add(new SettingField
        {
            Path = "engine.reconcileSeconds",
            Label = "Riconciliazione col broker",
            Initial = config.Engine.ReconcileSeconds.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "secondi",
            Minimum = 5,
            Maximum = 3600,
            Tooltip = """
                Ogni quanto il bot ricontrolla conto, posizioni e ordini contro il broker, e chiede le barre chiuse più recenti.

                Lo stream WebSocket è la via veloce ma non è la verità: dopo una disconnessione l'elenco del broker è l'unico completo. È anche il momento in cui il bot verifica se è comparsa una barra nuova da valutare, quindi abbassarlo rende il bot più reattivo all'apertura di una barra.

                Sotto i 10 secondi si rischia di consumare inutilmente il limite di richieste.
                """,
        });

        // Boolean rendered as the Italian strings 'sì' and 'no' rather than true and false.
        // logging.logEveryBar below uses the same two strings.
        group.Fields.Add(new SettingField
        {
            Path = "engine.dryRun",
            Label = "Simulazione (nessun ordine reale)",
            Initial = config.Engine.DryRun ? "sì" : "no",
            Kind = SettingKind.Boolean,
            Tooltip = """
                Con 'sì' il bot calcola e mostra tutte le decisioni ma non invia nessun ordine.

                È il modo per osservare cosa farebbe senza che faccia niente. Utile dopo aver cambiato un parametro: si lascia girare qualche giorno e si guardano i log.
                """,
        });

        return group;
    }

    /// <summary>What gets written down, and in how much detail.</summary>
    private static SettingGroup Logging(BotConfig config)
    {
        // Fields are placed by group, but each field's Path alone names the config section it
        // edits. That is how engine.explainSeconds can sit in this logging group.
        var group = new SettingGroup("Registro", "Quanto il bot racconta di quello che fa, e dove lo scrive.");

        // Six levels, ordered from most to least detailed and ending with 'none'. Initial is
        // config.Logging.Level verbatim.
        group.Fields.Add(new SettingField
        {
            Path = "logging.level",
            Label = "Dettaglio",
            Initial = config.Logging.Level,
            Kind = SettingKind.Choice,
            Choices = ["trace", "debug", "info", "warn", "error", "none"],
            Tooltip = """
                Quanto scrivere nel registro.

                'info' racconta cosa fa il bot: ogni barra, ogni decisione e il motivo.
                'debug' aggiunge lo stato interno del modello a ogni valutazione e ogni rifiuto del risk engine — cioè il perché il bot NON ha fatto qualcosa.
                'trace' aggiunge il dettaglio per quotazione: file molto grandi, serve solo per diagnosticare il flusso dati.
                """,
        });

        // The tooltip's 1439 of 1440 is the number of one-minute bars in a day (24 × 60 = 1440),
        // minus the one that closes the daily strategy bar.
        group.Fields.Add(new SettingField
        {
            Path = "logging.logEveryBar",
            Label = "Registra ogni barra in arrivo",
            Initial = config.Logging.LogEveryBar ? "sì" : "no",
            Kind = SettingKind.Boolean,
            Tooltip = """
                Scrive una riga per ogni barra da un minuto che arriva dallo stream, non solo per quelle che chiudono una barra della strategia.

                Su barre giornaliere 1439 minuti su 1440 vengono assorbiti in silenzio: senza questo, il registro non mostra nulla per ventiquattr'ore e il bot sembra fermo.

                Con 'no' il registro resta molto più corto, ma si vede solo la decisione quotidiana.
                """,
        });

        // Its Path is in the engine section even though the field is grouped with logging. Minimum
        // 1 means its range has no 0 'off' value, unlike maxFileSizeMb below, where 0 disables
        // rotation.
        group.Fields.Add(new SettingField
        {
            Path = "engine.explainSeconds",
            Label = "Battito di stato",
            Initial = config.Engine.ExplainSeconds.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "secondi",
            Minimum = 1,
            Maximum = 3600,
            Tooltip = """
                Ogni quanto il bot ricontrolla cosa farebbe al prezzo attuale e lo scrive nel registro, se è cambiato rispetto a prima.

                Su barre giornaliere il bot è legittimamente silenzioso per settimane, e da fuori il silenzio è indistinguibile da un blocco. Questa riga trasforma il silenzio in una frase: 'prezzo 96.400 è −1,2% dalla media 97.600, per comprare serve che superi 99.550'.

                La riga viene scritta solo quando cambia, quindi un valore basso non riempie il registro di ripetizioni.
                """,
        });

        // The bounds 100 to 200,000 cap the in-app buffer. Unlike the file-size field, there is no
        // 0 meaning unlimited.
        group.Fields.Add(new SettingField
        {
            Path = "logging.bufferedLines",
            Label = "Righe tenute in memoria",
            Initial = config.Logging.BufferedLines.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "righe",
            Minimum = 100,
            Maximum = 200_000,
            Tooltip = """
                Quante righe conserva la scheda Registro.

                È il tetto di memoria del registro dentro l'applicazione: a 5.000 righe sono pochi megabyte. Non è illimitato di proposito — un bot lasciato acceso una settimana a 'debug' crescerebbe senza fine.

                Il file su disco resta completo comunque, e la scheda Registro lo può aprire.
                """,
        });

        // 0 is inside the range and, per the tooltip, turns rotation off. The upper bound of 4096
        // MB is 4 GB per file.
        group.Fields.Add(new SettingField
        {
            Path = "logging.maxFileSizeMb",
            Label = "Dimensione massima del file",
            Initial = config.Logging.MaxFileSizeMb.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "MB",
            Minimum = 0,
            Maximum = 4096,
            Tooltip = """
                Superata questa dimensione, il file viene ruotato: selvedex.log diventa selvedex.1.log e ne comincia uno nuovo.

                0 disattiva la rotazione e lascia crescere il file senza limite.
                """,
        });

        // Together with maxFileSizeMb this bounds disk use. 32 MB × 10 files gives the tooltip's
        // roughly 320 MB, and at both maxima, 4096 MB × 500 files allows about 2 TB.
        group.Fields.Add(new SettingField
        {
            Path = "logging.maxFiles",
            Label = "File conservati",
            Initial = config.Logging.MaxFiles.ToString(CultureInfo.CurrentCulture),
            Kind = SettingKind.Integer,
            Suffix = "file",
            Minimum = 1,
            Maximum = 500,
            Tooltip = """
                Quanti file ruotati tenere prima di cancellare il più vecchio.

                Con 32 MB e 10 file, il registro occupa al massimo circa 320 MB.
                """,
        });

        return group;
    }

    /// <summary>
    /// Looks up key in the symbol's Parameters and formats the result as kind. Comparing with true
    /// sends both failure cases to the fallback: with no symbol the null-conditional yields null,
    /// and with a missing key TryGetValue returns false. As a result, value is only read after a
    /// successful lookup. Example: with symbol null and key 'period', it returns Format(100,
    /// Integer); with Parameters holding band 0.03, it returns Format(0.03, Percent).
    /// </summary>
    private static string Number(SymbolConfig? symbol, string key, double fallback, SettingKind kind) =>
        SettingField.Format(symbol?.Parameters.TryGetValue(key, out var value) == true ? value : fallback, kind);
}
