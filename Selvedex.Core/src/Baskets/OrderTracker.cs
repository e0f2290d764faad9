/*
 * Keeps an in-memory book of sent orders keyed by client reference, guarded by one lock, and
 * rewrites the whole JSON file after every change. Register and Apply change state under the lock,
 * save, and only then raise Changed. ResolveAsync takes the due pending orders and asks the broker
 * first by order id, then by client reference. If neither answers, it matches an open position,
 * and failing that it records an unknown outcome. Every view and every settlement filters through
 * BelongsTo, so orders of the other account stay in the file untouched. Load runs once in the
 * constructor, and a file that cannot be parsed is renamed aside.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>Traccia ordini degli esecutori: "accettato" e "inviato &lt;&gt; fatto" sono
/// domande distinte, e il libro si legge solo dalla fonte d'esito autenticata.</summary>
public sealed class OrderTracker
{
    /// <summary>Raggio di abbinamento a una posizione aperta quando l'esito è ignoto e lo status non riporta id
    /// posizione: finestra larga poi discriminata per strumento e lato, vince la più vicina all'invio.</summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromSeconds(90);

    /// <summary>Quanto restano nel file i regolati prima della potatura.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(48);
    /// <summary>
    /// An empty path turns persistence off: Save and Load both return at once.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Null means this session claims every order, whatever its mode.
    /// </summary>
    private readonly ExecutionMode? _account;
    /// <summary>
    /// One lock covers the dictionary and the file write. Changed handlers run after it is
    /// released.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Keyed by ClientRef with ordinal comparison. Registering an existing reference replaces the
    /// earlier entry, and Load likewise keeps the last duplicate found in the file.
    /// </summary>
    private readonly Dictionary<string, TrackedOrder> _orders = new(StringComparer.Ordinal);

    /// <param name="account">account autenticato di questa sessione: solo gli ordini dello stesso tipo (demo o reale)
    /// appartengono al libro — ereditare rifiuti o pendenze dell'altro account intossica lo stato di costruzione.</param>
    public OrderTracker(string path, ExecutionMode? account = null)
    {
        // A null path becomes empty, which disables the file.
        _path = path ?? string.Empty;
        _account = account;
        // Loading happens before the instance is shared, so it runs without taking the lock.
        Load();
    }

    public string Path => _path;

    /// <summary>Vero se l'ordine appartiene all'account dato: stesso tipo (demo o reale). Senza account, tutto.
    /// Un ordine senza modo riconoscibile (file preesistenti) appartiene a ogni account.</summary>
    public static bool BelongsTo(string orderMode, ExecutionMode? account)
    {
        // With no account, or with a mode string that does not parse (for example an empty mode
        // from an older file), the order is treated as shared and counts as owned.
        if (account is not { } a || !ExecutionModeExtensions.TryParse(orderMode, out var m))
        {
            return true;
        }
        // Only live versus not live is compared, so two different non-live modes count as the same
        // account.
        return m.IsLive() == a.IsLive();
    }

    private bool Owns(TrackedOrder o) => BelongsTo(o.Mode, _account);

    /// <summary>Ordini non regolati di questo account, dal più vecchio al più recente.</summary>
    public IReadOnlyList<TrackedOrder> Pending
    {
        get
        {
            using var held = _gate.EnterScope();
            // Returns a fresh array, but the TrackedOrder objects inside are the live instances
            // that Apply later mutates.
            return [.. _orders.Values.Where(o => o.IsPending && Owns(o)).OrderBy(o => o.SentUtc)];
        }
    }

    public IReadOnlyList<TrackedOrder> All
    {
        get
        {
            using var held = _gate.EnterScope();
            return [.. _orders.Values.Where(Owns).OrderBy(o => o.SentUtc)];
        }
    }

    public int PendingCount
    {
        get { using var held = _gate.EnterScope(); return _orders.Values.Count(o => o.IsPending && Owns(o)); }
    }

    /// <summary>Pendenze dell'altro account nel file: visibili, non gestite (un run solo non le regola).</summary>
    public int OtherAccountPendingCount
    {
        // Counts pending orders that this session will never resolve or prune, because every loop
        // below filters on Owns.
        get { using var held = _gate.EnterScope(); return _orders.Values.Count(o => o.IsPending && !Owns(o)); }
    }

    /// <summary>Notifica ogni cambio d'ordine (invio, stato, regolazione), dopo che il file è stato salvato.</summary>
    public event Action<TrackedOrder, string>? Changed;

    public TrackedOrder Register(TrackedOrder order)
    {
        ArgumentNullException.ThrowIfNull(order);
        using (_gate.EnterScope())
        {
            // Replaces any entry with the same ClientRef, without merging.
            _orders[order.ClientRef] = order;
            Save();
        }
        // Raised outside the lock and only after Save returned, so an exception from Save means no
        // notification.
        Changed?.Invoke(order, "inviato");
        return order;
    }

    /// <summary>Applica l'esito e ritorna vero alla prima transizione nel regolato.</summary>
    public bool Apply(TrackedOrder order, OrderOutcome outcome, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(order);
        bool settled;
        using (_gate.EnterScope())
        {
            // TrackedOrder.Apply decides whether this is the first settlement. Save writes only
            // orders held in the dictionary, so an unregistered order's change is not persisted.
            settled = order.Apply(outcome, now);
            Save();
        }
        Changed?.Invoke(order, settled ? "risolto" : "stato");
        return settled;
    }

    /// <summary>Posizioni aperte da ordini eseguiti di questo account: positionId → basket dell'ingresso
    /// (escluse le gambe di chiusura).</summary>
    public IReadOnlyDictionary<long, string> OpenedPositions()
    {
        using var held = _gate.EnterScope();
        // A later filled order on the same position overwrites the earlier basket. Closing legs
        // are skipped so each position maps to the basket that opened it.
        var map = new Dictionary<long, string>();
        foreach (var o in _orders.Values)
            if (Owns(o) && o.Resolution == OrderResolution.Filled && o.PositionId > 0 &&
                o.Leg is not (OrderLeg.Close or OrderLeg.EntryClose))
                map[o.PositionId] = o.Basket;
        return map;
    }

    /// <summary>Potatura: via i regolati oltre la ritenzione (i pendenti non si toccano mai).</summary>
    public int Prune(DateTime now)
    {
        using var held = _gate.EnterScope();
        // Only owned, settled orders that carry a ResolvedUtc qualify. With 48 h retention, an
        // order resolved 49 h ago goes and one resolved 47 h ago stays. A settled order without a
        // timestamp is never pruned.
        var stale = _orders.Values.Where(o => Owns(o) && !o.IsPending && o.ResolvedUtc is { } r && now - r > Retention)
            .Select(o => o.ClientRef).ToList();
        foreach (var id in stale)
        {
            _orders.Remove(id);
        }
        // The file is rewritten only when something was removed.
        if (stale.Count > 0)
        {
            Save();
        }
        return stale.Count;
    }

    /// <summary>Risolve i pendenti dovuti: prima l'id ordine dell'esito, poi il clientRef; in mancanza, la strada
    /// delle posizioni (abbinamento per strumento, lato e tempo d'apertura); senza traccia, esito ignoto.
    /// Ritorno: i regolati in questo giro (per le notifiche). Posizioni già in mano a ordini noti al tracker o
    /// riconosciute da isKnownPosition non sono candidate.</summary>
    public async Task<List<(TrackedOrder Order, OrderOutcome Outcome)>> ResolveAsync(
        IBroker broker, DateTime now, Func<long, bool> isKnownPosition, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(broker);
        var settled = new List<(TrackedOrder, OrderOutcome)>();
        // Positions are fetched lazily, at most once per call, and shared by every order in the
        // pass.
        IReadOnlyList<BrokerPosition>? positions = null;
        HashSet<long> claimed;
        using (_gate.EnterScope())
        {
            // Seeds the set with position ids already tied to owned orders, pending or settled. It
            // grows during the pass so two orders cannot claim the same position.
            claimed = _orders.Values.Where(o => o.PositionId > 0 && Owns(o)).Select(o => o.PositionId).ToHashSet();
        }
        // Iterates a snapshot. The lock is not held across broker awaits; each Apply takes it
        // briefly.
        foreach (var order in Pending)
        {
            if (!IsDue(order, now))
            {
                continue;
            }
            // The counters are set before the lookup, so a failed lookup still delays the next
            // attempt by the due interval. They are persisted by the next Save.
            order.LastCheckUtc = now;
            order.Checks++;
            OrderOutcome? outcome = null;
            try
            {
                if (order.OrderId > 0)
                {
                    // A null result from the id lookup falls through to the client-reference
                    // lookup.
                    outcome = await broker.LookupOrderByIdAsync(order.OrderId, ct).ConfigureAwait(false);
                }
                outcome ??= await broker.LookupOrderAsync(order.ClientRef, ct).ConfigureAwait(false);
            }
            catch (BrokerException)
            {
                // A broker error records no outcome for this order; the pass moves on to the next
                // one.
                continue; // si riprova al prossimo giro
            }

            if (outcome is { Pending: false })
            {
                // A final outcome is applied with its Source defaulting to "lookup" when the
                // broker left it empty. Its position id is claimed so the position path cannot
                // give it to another order.
                Apply(order, outcome with { Source = outcome.Source.Length > 0 ? outcome.Source : "lookup" }, now);
                if (outcome.PositionId > 0)
                {
                    claimed.Add(outcome.PositionId);
                }
                // Reports the order's merged state after Apply, not the raw broker outcome.
                settled.Add((order, order.ToOutcome()));
                continue;
            }
            if (outcome is not null) // esito ancora pendente: si registra, resta pendente
            {
                // A still-pending outcome updates status fields, and the order stays in the
                // pending set.
                Apply(order, outcome, now);
                continue;
            }

            // Strada delle posizioni.
            if (now - order.SentUtc < TimeSpan.FromSeconds(2))
            {
                // Orders younger than 2 s skip the position path entirely and are not marked
                // unknown either.
                continue; // prima si aspetta che il motore materializzi
            }
            try
            {
                positions ??= await broker.GetPositionsAsync(ct).ConfigureAwait(false);
            }
            catch (BrokerException)
            {
                // If positions cannot be fetched, the remaining orders of this pass also retry
                // here, since positions stays null.
                continue;
            }
            // Excludes positions already claimed in the book or this pass, and those reported by
            // the caller's delegate. A null delegate counts as not known.
            var hit = Match(order, positions, id => claimed.Contains(id) || (isKnownPosition?.Invoke(id) ?? false));
            if (hit is not null)
            {
                claimed.Add(hit.PositionId);
                // Rebuilds a filled outcome from the position. The Error text shows signed whole
                // seconds: opened 4.4 s after sending gives "+4", and 2.6 s before gives "-3".
                var outcomeFromPosition = new OrderOutcome(
                    Filled: true, Rejected: false, OrderId: order.OrderId,
                    PositionId: hit.PositionId, FillRate: hit.OpenRate, Units: hit.Units,
                    TimeUtc: hit.OpenedUtc, Fees: hit.Fees, Status: "Filled",
                    Error: string.Create(CultureInfo.InvariantCulture, $"esito ricostruito dalla posizione {hit.PositionId} aperta {(hit.OpenedUtc - order.SentUtc).TotalSeconds:+0;-0} s dopo l'invio"))
                { RequestedUnits = order.RequestedUnits, StatusId = 3, Source = "positions" };
                Apply(order, outcomeFromPosition, now);
                settled.Add((order, order.ToOutcome()));
                continue;
            }

            // Whether an unknown outcome settles the order is decided by TrackedOrder.Apply. The
            // message includes the running check count.
            Apply(order, OrderOutcome.Unknown(order.OrderId, order.RequestedUnits,
                string.Create(CultureInfo.InvariantCulture, $"nessuna traccia dopo {order.Checks} verifiche")), now);
        }
        return settled;
    }

    /// <summary>Abbinamento posizione ↔ ordine (finestra 90 s attorno all'invio): stesso strumento, stesso lato;
    /// esclusi gli id già in mano a ordini regolati. Il più vicino vince. Pura e statica, misurabile in tavolino.</summary>
    public static BrokerPosition? Match(TrackedOrder order, IReadOnlyList<BrokerPosition> positions,
        Func<long, bool> excluded)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(excluded);
        BrokerPosition? best = null;
        var bestGap = double.MaxValue;
        foreach (var p in positions)
        {
            // Instrument and side must both match, and excluded ids are skipped before any timing
            // is compared.
            if (p.InstrumentId != order.InstrumentId || p.IsBuy != order.IsBuy || excluded(p.PositionId))
            {
                continue;
            }
            // The gap is absolute, so a position stamped slightly before the send time still
            // qualifies.
            var gap = Math.Abs((p.OpenedUtc - order.SentUtc).TotalSeconds);
            // Positions at +5 s and -3 s yield the -3 s one (gap 3). Exactly 90 s is accepted. On
            // a tie the first position seen wins, because the comparison is strict.
            if (gap <= MatchWindow.TotalSeconds && gap < bestGap)
            {
                best = p;
                bestGap = gap;
            }
        }
        return best;
    }

    /// <summary>Cadenza di chiesta dello stato per ordine: 2 s nel primo minuto (il lookup copre già
    /// il part-fill nell'istante), 10 s nei successivi, 60 s a ritroso — pendenti molti e lunghi non saturano il rate limit.</summary>
    static bool IsDue(TrackedOrder order, DateTime now)
    {
        // An order aged 30 s and last checked 1.5 s ago is not due. One aged 5 min and checked 12
        // s ago is. A never-checked order has a default LastCheckUtc and is always due.
        var age = order.Age(now);
        var interval = age < TimeSpan.FromMinutes(1) ? TimeSpan.FromSeconds(2)
            : age < TimeSpan.FromMinutes(10) ? TimeSpan.FromSeconds(10)
            : TimeSpan.FromMinutes(1);
        return now - order.LastCheckUtc >= interval;
    }

    private void Save()
    {
        // With persistence off, state lives only in memory.
        if (_path.Length == 0)
        {
            return;
        }
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // Wall-clock save time, independent of the now passed to the other methods.
            w.WriteString("savedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            w.WriteStartArray("orders");
            // Writes every order, the other account's included, so a run on one account never
            // drops the other's records.
            foreach (var o in _orders.Values.OrderBy(o => o.SentUtc))
            {
                Write(w, o);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        if (System.IO.Path.GetDirectoryName(_path) is { Length: > 0 } dir)
        {
            Directory.CreateDirectory(dir);
        }
        // The JSON goes to a side file first and is then moved over the main file. A failed write
        // therefore leaves the previous file in place.
        File.WriteAllBytes(_path + ".tmp", ms.ToArray());
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    private void Load()
    {
        if (_path.Length == 0 || !File.Exists(_path))
        {
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(_path));
            // A file without an orders array leaves the tracker empty and the file untouched.
            if (!doc.RootElement.TryGetProperty("orders", out var arr))
            {
                return;
            }
            foreach (var e in arr.EnumerateArray())
            {
                // Entries without a clientRef come back null and are dropped.
                var o = Read(e);
                if (o is not null)
                {
                    _orders[o.ClientRef] = o;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            // File illeggibile: lo si mette da parte con il suo orario e si riparte.
            try
            {
                // The bad file is renamed with its UTC time to the second and overwrites an
                // earlier set-aside with the same stamp. A failed rename is ignored, and the next
                // Save overwrites the file. Exception types outside the filter propagate out of
                // the constructor.
                File.Move(_path, _path + ".illeggibile-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), overwrite: true);
            }
            catch (IOException) { }
        }
    }

    /// <summary>Persistenza del tracker: ordini attesi/regolati con abbinamento e stato dell'esito.</summary>
    public static void Write(Utf8JsonWriter w, TrackedOrder o)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(o);
        w.WriteStartObject();
        w.WriteString("clientRef", o.ClientRef);
        w.WriteNumber("orderId", o.OrderId);
        w.WriteString("symbol", o.Symbol);
        w.WriteNumber("instrumentId", o.InstrumentId);
        w.WriteBoolean("isBuy", o.IsBuy);
        w.WriteNumber("requestedUnits", o.RequestedUnits);
        w.WriteNumber("executedUnits", o.ExecutedUnits);
        w.WriteNumber("requestedPrice", o.RequestedPrice);
        w.WriteNumber("fillRate", o.FillRate);
        w.WriteNumber("fees", o.Fees);
        w.WriteString("basket", o.Basket);
        w.WriteString("basketId", o.BasketId);
        // Enums are stored by name and parsed back by name in Read.
        w.WriteString("leg", o.Leg.ToString());
        w.WriteString("sentUtc", o.SentUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteString("lastStatus", o.LastStatus);
        w.WriteNumber("statusId", o.StatusId);
        w.WriteString("resolution", o.Resolution.ToString());
        // A missing resolution time is written as an empty string, which Read turns back into
        // null.
        w.WriteString("resolvedUtc", o.ResolvedUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty);
        w.WriteNumber("positionId", o.PositionId);
        w.WriteString("error", o.Error);
        w.WriteNumber("checks", o.Checks);
        // A never-checked order gets an empty string here and reloads as default, so it is due at
        // once.
        w.WriteString("lastCheckUtc", o.LastCheckUtc != default ? o.LastCheckUtc.ToString("O", CultureInfo.InvariantCulture) : string.Empty);
        w.WriteString("source", o.Source);
        w.WriteString("mode", o.Mode);
        w.WriteString("motivazione", o.Motivazione);
        w.WriteEndObject();
    }

    public static TrackedOrder? Read(JsonElement e)
    {
        // Parses round-trip strings as UTC: offsetless values are assumed UTC and offset values
        // are converted. Anything unparsable gives null.
        static DateTime? Time(JsonElement h, string name)
        {
            var s = ReadString(h, name);
            return s.Length > 0 && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        }

        var clientRef = ReadString(e, "clientRef");
        if (clientRef.Length == 0)
        {
            return null;
        }
        var o = new TrackedOrder
        {
            ClientRef = clientRef,
            OrderId = ReadNumber<long>(e, "orderId"),
            Symbol = ReadString(e, "symbol"),
            InstrumentId = ReadNumber<long>(e, "instrumentId"),
            // A non-boolean value makes GetBoolean throw InvalidOperationException, which Load's
            // filter catches, setting the whole file aside.
            IsBuy = e.TryGetProperty("isBuy", out var ib) && ib.GetBoolean(),
            RequestedUnits = ReadNumber<double>(e, "requestedUnits"),
            RequestedPrice = ReadNumber<double>(e, "requestedPrice"),
            Basket = ReadString(e, "basket"),
            BasketId = ReadString(e, "basketId"),
            Leg = Enum.TryParse<OrderLeg>(ReadString(e, "leg"), out var leg) ? leg : default,
            // A missing send time becomes the load moment, so the order looks freshly sent to IsDue
            // and Match.
            SentUtc = Time(e, "sentUtc") ?? DateTime.UtcNow,
            Mode = ReadString(e, "mode"),
            Motivazione = ReadString(e, "motivazione"),
        };
        o.ExecutedUnits = ReadNumber<double>(e, "executedUnits");
        o.FillRate = ReadNumber<double>(e, "fillRate");
        o.Fees = ReadNumber<double>(e, "fees");
        // A missing status reads as "Sent".
        o.LastStatus = ReadString(e, "lastStatus", "Sent");
        o.StatusId = (int)ReadNumber<long>(e, "statusId");
        // An unknown resolution name falls back to the enum's default value.
        o.Resolution = Enum.TryParse<OrderResolution>(ReadString(e, "resolution"), out var r) ? r : default;
        o.ResolvedUtc = Time(e, "resolvedUtc");
        o.PositionId = ReadNumber<long>(e, "positionId");
        o.Error = ReadString(e, "error");
        o.Checks = (int)ReadNumber<long>(e, "checks");
        o.LastCheckUtc = Time(e, "lastCheckUtc") ?? default;
        o.Source = ReadString(e, "source");
        return o;
    }

    /// <summary>
    /// Missing properties and non-string values, JSON null included, yield the fallback.
    /// </summary>
    internal static string ReadString(JsonElement e, string name, string fallback = "") =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? fallback : fallback;

    /// <summary>
    /// Missing or non-numeric values give zero. A fractional or out-of-range number read as long
    /// throws FormatException, which Load catches.
    /// </summary>
    internal static T ReadNumber<T>(JsonElement e, string name) where T : struct =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? typeof(T) == typeof(long) ? (T)(object)p.GetInt64() : (T)(object)p.GetDouble()
            : default;

    /// <summary>
    /// Same parsing rules as the local Time helper inside Read.
    /// </summary>
    internal static DateTime? ReadTime(JsonElement e, string name)
    {
        var s = ReadString(e, name);
        return s.Length > 0 && DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }
}
