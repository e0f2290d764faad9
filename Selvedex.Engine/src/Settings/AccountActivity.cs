/*
 * What is still open on one account: baskets, legs, orders without an outcome, bot orphans and
 * closes waiting for the broker history. FromEngine counts it from the running engine; FromDisk
 * counts it from the state file the engine saves for that account (the format of
 * BasketEngine.SaveState) and from the order registry, for an engine that is stopped. Busy says
 * whether leaving the account now would leave something behind, Describe lists it and Advice says
 * what to do about it.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Baskets;

namespace Selvedex.Engine.Settings;

/// <summary>Ciò che resta in sospeso su un conto.</summary>
/// <param name="OpenBaskets">Basket con una posizione a mercato.</param>
/// <param name="PendingBaskets">Basket in attesa dell'esito di una gamba.</param>
/// <param name="LooseLegs">Slot senza basket né attesa che hanno ancora una gamba sul conto.</param>
/// <param name="WorkingSlots">Slot con un'operazione in corso.</param>
/// <param name="PendingOrders">Ordini del registro ancora senza esito.</param>
/// <param name="Orphans">Gambe orfane del bot (e residuo del kill-switch).</param>
/// <param name="QueuedSettlements">Chiusure in attesa dello storico eToro.</param>
/// <param name="StateLoaded">Falso se lo stato dei basket non è stato letto: allora non si sa.</param>
public sealed record AccountActivity(
    int OpenBaskets,
    int PendingBaskets,
    int LooseLegs,
    int WorkingSlots,
    int PendingOrders,
    int Orphans,
    int QueuedSettlements,
    bool StateLoaded)
{
    /// <summary>Il conto non si è potuto leggere dal broker: quello che c'è sopra non è verificato.</summary>
    public bool AccountUnread { get; init; }

    /// <summary>Qualcosa resta in sospeso, o non si può sapere.</summary>
    public bool Busy =>
        OpenBaskets + PendingBaskets + LooseLegs + WorkingSlots + PendingOrders + Orphans + QueuedSettlements > 0
        || !StateLoaded || AccountUnread;

    /// <summary>Dal motore in esecuzione.</summary>
    public static AccountActivity FromEngine(IEnumerable<SlotActivity> slots, int pendingOrders, int orphans,
        int queuedSettlements, bool stateLoaded)
    {
        ArgumentNullException.ThrowIfNull(slots);
        int open = 0, pending = 0, legs = 0, working = 0;
        foreach (var slot in slots)
        {
            // Each slot counts once among open, pending or loose legs; work in progress is
            // counted apart.
            if (slot.HasPosition) open++;
            else if (slot.State.IsPending() || slot.State == BasketState.Entering) pending++;
            else if (slot.HasLegs) legs++;
            if (slot.Busy) working++;
        }
        return new AccountActivity(open, pending, legs, working, pendingOrders, orphans, queuedSettlements, stateLoaded);
    }

    /// <summary>
    /// Dal disco, a motore fermo: lo stato salvato del conto (o quello della versione precedente, se è
    /// di quel conto) e gli ordini senza esito del registro. Uno stato che non si legge lascia
    /// <see cref="StateLoaded"/> falso.
    /// </summary>
    public static AccountActivity FromDisk(string dataPath, ExecutionMode account, LegacyStateOwner? owner)
    {
        var slots = new List<SlotActivity>();
        int orphans = 0, queued = 0;
        bool loaded = true;
        try
        {
            string? path = AccountStateFiles.ReadablePathFor(dataPath, account, owner);
            if (path is not null)
            {
                using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                var root = document.RootElement;
                if (root.TryGetProperty("slots", out var saved) && saved.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in saved.EnumerateArray())
                    {
                        var state = s.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.String
                            && Enum.TryParse<BasketState>(st.GetString(), true, out var parsed) ? parsed : BasketState.Idle;
                        bool position = s.TryGetProperty("position", out var p) && p.ValueKind == JsonValueKind.Object;
                        bool pendingLeg = s.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.Object
                            && pe.TryGetProperty("legA", out var la) && la.TryGetProperty("positionId", out var id)
                            && id.ValueKind == JsonValueKind.Number && id.GetInt64() > 0;
                        // A pending entry saved in a transient state is resumed as pending by LoadState.
                        if (!position && state is not (BasketState.PendingA or BasketState.PendingB or BasketState.Error)
                            && s.TryGetProperty("pending", out var pending) && pending.ValueKind == JsonValueKind.Object)
                            state = BasketState.PendingA;
                        slots.Add(new SlotActivity(state, position, position || pendingLeg, false));
                    }
                }
                orphans = BasketEngine.ReadIds(root, "orphans").Count;
                if (root.TryGetProperty("pendingSettlements", out var queue) && queue.ValueKind == JsonValueKind.Array)
                    queued = queue.GetArrayLength();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            loaded = false;
        }
        return FromEngine(slots, PendingOrdersOnDisk(dataPath, account), orphans, queued, loaded);
    }

    /// <summary>Gli ordini senza esito del conto nel registro che il motore tiene in data/state.</summary>
    private static int PendingOrdersOnDisk(string dataPath, ExecutionMode account)
    {
        string path = Path.Combine(dataPath, "state", "pending_orders.json");
        try
        {
            if (!File.Exists(path)) return 0;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (!document.RootElement.TryGetProperty("orders", out var orders) || orders.ValueKind != JsonValueKind.Array)
                return 0;
            return orders.EnumerateArray().Select(OrderTracker.Read)
                .Count(o => o is not null && o.IsPending && OrderTracker.BelongsTo(o.Mode, account));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
            or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // The engine sets an unreadable registry aside at its next start and starts afresh.
            return 0;
        }
    }

    /// <summary>Elenco di ciò che resta in sospeso, o «niente in sospeso».</summary>
    public string Describe()
    {
        var parts = new List<string>();
        Add(OpenBaskets, "basket aperto", "basket aperti");
        Add(PendingBaskets, "basket in attesa dell'esito di una gamba", "basket in attesa dell'esito di una gamba");
        Add(LooseLegs, "gamba di basket ancora sul conto", "gambe di basket ancora sul conto");
        Add(WorkingSlots, "operazione in corso", "operazioni in corso");
        Add(PendingOrders, "ordine senza esito", "ordini senza esito");
        Add(Orphans, "gamba orfana del bot", "gambe orfane del bot");
        Add(QueuedSettlements, "chiusura in attesa dello storico eToro", "chiusure in attesa dello storico eToro");
        if (!StateLoaded) parts.Add("stato dei basket non letto");
        if (AccountUnread) parts.Add("conto non letto da eToro");
        return parts.Count == 0 ? "niente in sospeso" : string.Join(", ", parts);

        void Add(int count, string one, string many)
        {
            if (count > 0) parts.Add(count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many));
        }
    }

    /// <summary>
    /// Cosa fare prima di riprovare; <paramref name="running"/> dice se il motore di quel conto è in
    /// esecuzione. Vuoto se non c'è niente in sospeso.
    /// </summary>
    public string Advice(bool running)
    {
        if (!Busy) return string.Empty;
        if (running)
            return AccountUnread
                ? "eToro non ha risposto alla lettura del conto: riprova fra poco."
                : "Chiudi i basket aperti (o aspetta che escano) e lascia che ordini e chiusure si regolino, poi riprova.";
        return StateLoaded
            ? "Avvia il motore su questo conto per chiudere o regolare ciò che resta, poi riprova."
            : "Lo stato salvato dei basket non si legge (cartella data/state): avvia il motore su questo conto per riconciliarlo, poi riprova.";
    }
}
