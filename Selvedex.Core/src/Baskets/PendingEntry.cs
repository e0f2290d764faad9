/*
 * Holds a two-leg basket entry that has been decided but not yet confirmed, and turns it into a
 * JSON object named pending and back again. Write and Read are a matched pair: Read looks up
 * exactly the property names that Write emits, and it expects the inner object rather than the
 * pending wrapper. Fields that Read fetches with GetProperty must be present. zStop, maxAdds,
 * preset, the quotes, the client refs and legA fall back to defaults when they are absent.
 * ClientRefA, ClientRefB and LegA have setters, so they can be filled in after the entry is built.
 */
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Core.Baskets;

/// <summary>
/// A pending entry for a basket: the placement order that has been sent
/// or received and is awaiting confirmation, persisted as JSON so that it
/// can be rebuilt after a restart.
/// </summary>
public sealed class PendingEntry
{
    /// <summary>
    /// A JSON null for basketId reads back as an empty string, not as null.
    /// </summary>
    public required string BasketId { get; init; }

    public required bool BuyCross { get; init; }

    /// <summary>Soglia per-basket dal sessions (<see cref="BasketDef.ZStop"/>):
    /// l'entrata del web dichiara il suo stop nel pending stesso. NaN =
    /// profilo della strategia (<see cref="MeanReversionConfig.ZStop"/>).</summary>
    public double ZStop { get; init; } = double.NaN;

    /// <summary>Tetto add del basket web, dal pending stesso
    /// (<see cref="BasketDef.MaxAddsPerLeg"/>): -1 = profilo della
    /// strategia (<see cref="BasketCoordinatorOptions.ExposureMaxAddsPerLeg"/>).</summary>
    public int MaxAdds { get; init; } = -1;

    /// <summary>Preset dizionale del web (solo risultati del recap,
    /// <see cref="BasketDef.Preset"/>): la soglia dello stop di una gamba
    /// orfana non c'e', e il sessions non lo riscrive per un basket
    /// chiuso. Vuoto per le call.</summary>
    public string Preset { get; init; } = string.Empty;

    /// <summary>Commissione round-turn, in pip (NaN = non disponibile).</summary>
    public double EntryCostPips { get; init; } = double.NaN;

    public string Motivazione { get; init; } = string.Empty;

    /// <summary>
    /// These fields are required both in the initializer and in the JSON: Read uses GetProperty for
    /// each one, which throws KeyNotFoundException when the property is missing.
    /// </summary>
    public required double EntryZ { get; init; }
    public required double UnitsA { get; init; }
    public required double UnitsB { get; init; }
    public required double TpPips { get; init; }

    public required double MaxLossUsd { get; init; }
    public required double EquityAtEntry { get; init; }
    /// <summary>
    /// Persisted in the round-trip "O" format. Read parses it back as UTC, so a value whose Kind
    /// was Unspecified is treated as UTC on reload.
    /// </summary>
    public required DateTime DecidedUtc { get; init; }

    /// <summary>Mid observed at decision time, persisted with the
    /// pending entry.</summary>
    public double QuoteA { get; init; }

    public double QuoteB { get; init; }

    /// <summary>
    /// Stays empty unless set. Read also yields empty when clientRefA is absent or null.
    /// </summary>
    public string ClientRefA { get; set; } = string.Empty;

    public string ClientRefB { get; set; } = string.Empty;

    /// <summary>
    /// Optional. It is written under legA only when it is not null, and rebuilt only when that
    /// property exists.
    /// </summary>
    public BasketLeg? LegA { get; set; }

    /// <summary>Writes the protocol-specific bytes for a pending
    /// entry JSON object.</summary>
    public void Write(Utf8JsonWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Opens a property named pending, so the writer must already be inside an object.
        w.WriteStartObject("pending");
        w.WriteString("basketId", BasketId);
        w.WriteBoolean("buyCross", BuyCross);
        w.WriteNumber("entryZ", EntryZ);
        w.WriteNumber("unitsA", UnitsA);
        w.WriteNumber("unitsB", UnitsB);
        w.WriteNumber("tpPips", TpPips);
        w.WriteNumber("maxLossUsd", MaxLossUsd);
        // Utf8JsonWriter rejects NaN and infinities, so the NaN sentinel is expressed by leaving
        // zStop out, and Read turns that absence back into NaN.
        if (double.IsFinite(ZStop))
            w.WriteNumber("zStop", ZStop);
        w.WriteNumber("maxAdds", MaxAdds);
        w.WriteString("preset", Preset);
        // A non-finite cost is written as 0 for the same reason, so after a round trip the entry
        // holds 0 rather than NaN.
        w.WriteNumber("entryCostPips", double.IsFinite(EntryCostPips) ? EntryCostPips : 0);
        w.WriteNumber("equityAtEntry", EquityAtEntry);
        w.WriteString("motivazione", Motivazione);
        w.WriteString("decidedUtc", DecidedUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteString("clientRefA", ClientRefA);
        w.WriteString("clientRefB", ClientRefB);
        w.WriteNumber("quoteA", QuoteA);
        w.WriteNumber("quoteB", QuoteB);
        if (LegA is { } lega)
            BasketLeg.Write(w, "legA", lega);
        w.WriteEndObject();
    }

    /// <summary>Reconstructs pending entry from its
    /// persisted JSON.</summary>
    public static PendingEntry Read(JsonElement e)
    {
        var pending = new PendingEntry
        {
            BasketId = e.GetProperty("basketId").GetString() ?? string.Empty,
            BuyCross = e.GetProperty("buyCross").GetBoolean(),
            EntryZ = e.GetProperty("entryZ").GetDouble(),
            UnitsA = e.GetProperty("unitsA").GetDouble(),
            UnitsB = e.GetProperty("unitsB").GetDouble(),
            TpPips = e.GetProperty("tpPips").GetDouble(),
            MaxLossUsd = e.GetProperty("maxLossUsd").GetDouble(),
            ZStop = e.TryGetProperty("zStop", out JsonElement z) && z.ValueKind == JsonValueKind.Number
                ? z.GetDouble() : double.NaN,
            MaxAdds = e.TryGetProperty("maxAdds", out JsonElement ma) &&
                ma.ValueKind == JsonValueKind.Number ? ma.GetInt32() : -1,
            Preset = e.TryGetProperty("preset", out JsonElement pr) &&
                pr.ValueKind == JsonValueKind.String ? pr.GetString() ?? string.Empty : string.Empty,
            EntryCostPips = e.GetProperty("entryCostPips").GetDouble(),
            EquityAtEntry = e.GetProperty("equityAtEntry").GetDouble(),
            Motivazione = e.GetProperty("motivazione").GetString() ?? string.Empty,
            DecidedUtc = DateTime.Parse(
                e.GetProperty("decidedUtc").GetString()!, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            QuoteA = e.TryGetProperty("quoteA", out var qa) ? qa.GetDouble() : 0,
            QuoteB = e.TryGetProperty("quoteB", out var qb) ? qb.GetDouble() : 0,
            ClientRefA = e.TryGetProperty("clientRefA", out JsonElement ra) ? ra.GetString() ?? string.Empty : string.Empty,
            ClientRefB = e.TryGetProperty("clientRefB", out JsonElement rb) ? rb.GetString() ?? string.Empty : string.Empty,
        };
        // legA is optional, so BasketLeg.Read is called only when the property exists.
        if (e.TryGetProperty("legA", out JsonElement la)) pending.LegA = BasketLeg.Read(la);
        return pending;
    }
}
