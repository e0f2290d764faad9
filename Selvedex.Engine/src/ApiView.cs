using System;
using Selvedex.Etoro;

namespace Selvedex.Engine;

/// <summary>
/// Dello stato con cui la mappa capisce l’API, per lo stato API sulla status bar:
/// non è una sequela di chiamate, è il giudizio finale. Il campo
/// <see cref="Http"/> è la cartella delle statistiche HTTP dell’etoro-api, per le note di
/// pagina.
/// </summary>
/// <param name="State">Denominazione di stato, già per lo sfondo in riquadro rovesciato.</param>
/// <param name="Endpoint">L’endpoint sotto esame, già di chiave coperta.</param>
/// <param name="ClockSkewSeconds">Scarto atteso dall’orologio del fornitore, in
/// secondi; <see cref="double.NaN"/> finché la mappa del giorno non è
/// caricata o quando non si sa reciprocare.</param>
/// <param name="ClockSkewMaxSeconds">Il massimo accettato, dalla
/// configurazione.</param>
/// <param name="ConsecutiveErrors">Errori consecutivi sulle chiamate del tick.</param>
/// <param name="LastQuoteUtc">Ultima risposta utile di quotazione del tick; <c>DateTime.MinValue</c>
/// se non ce n'è ancora stata una.</param>
/// <param name="Http">Statistiche dell’HTTP dell’etoro-api.</param>
public sealed record ApiView(
    string State,
    string Endpoint,
    double ClockSkewSeconds,
    int ClockSkewMaxSeconds,
    int ConsecutiveErrors,
    DateTime LastQuoteUtc,
    EtoroHttpStats Http)
{
    /// <summary>Comprensione non ancora acquisita: prima del primo avvio, e nei test con
    /// mappa finta.</summary>
    public static readonly ApiView Unknown = new(
        "non connesso",
        string.Empty,
        double.NaN,
        ClockSkewMaxSeconds: 5,
        0,
        DateTime.MinValue,
        EtoroHttpStats.Empty);
}
