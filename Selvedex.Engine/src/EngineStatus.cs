/*
 * Holds the engine's state record and the pure rules that rate its subsystems. EngineStatus
 * carries the state, the error, the start time and the current and last views. HealthRules turns a
 * view or context plus a caller-supplied nowUtc into "off", "ok", "degraded", "stale" or "error".
 * HeartbeatFresh combines an EngineStatus with the heartbeat helpers, so every rule must be given
 * the same nowUtc to agree.
 */
namespace Selvedex.Engine
{
    /// <summary>
    /// Macchina a stati del motore: <c>Stopped → Running → Halted/Faulted</c>. Solo i metodi puri.
    /// </summary>
    public sealed record EngineStatus(
        BotState State, string? Error, DateTime? StartedUtc,
        EngineView? View, EngineView? LastView)
    {
        /// <summary>
        /// Shared initial value: state Stopped with every optional field null.
        /// </summary>
        public static readonly EngineStatus Stopped =
            new(BotState.Stopped, null, null, null, null);

        /// <summary>Vero nei regimi <em>"in esecuzione"</em>, <em>"fermo"</em> ed <em>"errore"</em>:
        /// quelli in cui la vista corrente è significativa.</summary>
        public bool Active => State is BotState.Running or BotState.Faulted;
        /// <summary>
        /// Null outside the active states, so callers reading Live never see a view while the
        /// engine is Stopped.
        /// </summary>
        public EngineView? Live => Active ? View : null;
    }

    /// <summary>
    /// Regole di salute dei sottosistemi — funzioni di valutazione <b>pure</b>: riceve viste e
    /// contesti e restituisce uno stato, senza toccare <c>DateTime.UtcNow</c> né stato dell'engine
    /// (l'istante arriva come parametro).
    /// </summary>
    public static class HealthRules
    {
        public const int DefaultHeartbeatSeconds = 30;

        /// <summary>Salute della fonte mercati: errori consecutivi, request fallite, quote esaurite,
        /// fonte silenziosa o drift dell'orologio.</summary>
        public static string Api(EngineView? view, DateTime nowUtc, int pollSeconds)
        {
            // A missing view means the link is not in use, so it is reported as "off" rather than
            // as an error.
            if (view is null) return "off";
            var api = view.Api;
            // Takes the worse of the engine and HTTP counters: ConsecutiveErrors 1 and
            // ConsecutiveFailures 3 give 3, which is an error.
            var consecutive = Math.Max(api.ConsecutiveErrors, api.Http.ConsecutiveFailures);
            // The Requests > 0 guard keeps a link that has sent nothing from counting as fully
            // failed.
            if (consecutive >= 3 ||
                (api.State == "non connesso" && api.Http.Requests > 0 &&
                    api.Http.Failures >= api.Http.Requests))
                return "error";
            var quotaHot = api.Http.Quotas.Any(q => q.Used >= q.Limit);
            // A MinValue time means no quote has arrived yet, which is not silence; the limit is
            // max(15, 3·poll+5), so poll 10 gives 35 s and poll 2 gives 15 s.
            var silent = api.LastQuoteUtc != DateTime.MinValue &&
                (nowUtc - api.LastQuoteUtc).TotalSeconds > Math.Max(15, 3 * pollSeconds + 5);
            // A NaN or infinite skew is ignored instead of being treated as drift.
            var drifted = double.IsFinite(api.ClockSkewSeconds) &&
                Math.Abs(api.ClockSkewSeconds) > api.ClockSkewMaxSeconds;
            // Even a single consecutive failure degrades the rating, below the error threshold of
            // 3.
            return consecutive > 0 || api.State == "errore" || quotaHot || silent || drifted
                ? "degraded"
                : "ok";
        }

        /// <summary>Salute delle fonti di contesto: calendario (3 h) e rss (2 h). Tutte le fonti
        /// fallite → error.</summary>
        public static string Feeds(ContextView context, DateTime nowUtc)
        {
            ArgumentNullException.ThrowIfNull(context);
            // Checked before All, which would be true on an empty list and give "error".
            if (context.Feeds.Count == 0) return "off";
            // "error" only when every feed has failures; otherwise the newest calendar success
            // must be within 3 h and the newest rss success within 2 h, so calendar 2 h ago and
            // rss 2.5 h ago give "stale".
            return context.Feeds.All(f => f.Failures > 0)
                ? "error"
                : context.Feeds.Where(f => f.Kind == "calendar").Select(f => f.LastSuccessUtc).Max() is
                      { } calendarOk &&
                  nowUtc - calendarOk <= TimeSpan.FromHours(3) &&
                  context.Feeds.Where(f => f.Kind == "rss").Select(f => f.LastSuccessUtc).Max() is
                      { } rssOk &&
                  nowUtc - rssOk <= TimeSpan.FromHours(2)
                    ? "ok"
                    : "stale";
        }

        /// <summary>
        /// Returns null for no view or no quotas, so "no data" stays distinct from a usage of 0.
        /// </summary>
        public static double? QuotaPeak(EngineView? view) => view?.Api.Http.Quotas is { Count: > 0 } quotas
            ? quotas.Max(q => q.UsedFraction)
            : null;

        // ---- Heartbeat: leggi pure (niente orologio né filesystem).

        /// <summary>Età (secondi) oltre la quale l'heartbeat è stantio: tre periodi
        /// dell'heartbeat + 15 s di margine.</summary>
        public static double HeartbeatStaleSeconds(int heartbeatSeconds)
        {
            // A non-positive period falls back to 30 s, which gives a limit of 105 s.
            var period = heartbeatSeconds > 0 ? heartbeatSeconds : DefaultHeartbeatSeconds;
            return 3.0 * period + 15.0;
        }

        /// <summary>Età (secondi) dell'ultimo heartbeat rispetto a <paramref name="nowUtc"/>; null se mai scritto.</summary>
        public static double? HeartbeatAgeSeconds(EngineView? view, DateTime nowUtc) =>
            view is { HeartbeatUtc: var beat } && beat != DateTime.MinValue && beat != default
                ? (nowUtc - beat).TotalSeconds
                : null;

        /// <summary>True quando l'heartbeat è da considerare fresco. Fuori da Running è vero per
        /// definizione; in run, se c'è un heartbeat conta la sua età, altrimenti vige una grazia
        /// di 10 minuti dallo start. <paramref name="nowUtc"/> è un parametro: zero lettura di
        /// orologio globale.</summary>
        public static bool HeartbeatFresh(EngineStatus status, DateTime nowUtc)
        {
            ArgumentNullException.ThrowIfNull(status);
            // Only Running is judged; Halted and Faulted count as fresh.
            if (status.State is not BotState.Running) return true;
            var view = status.Live;
            // The limit uses the view's own period: a period of 20 s goes stale at 75 s of age.
            if (HeartbeatAgeSeconds(view, nowUtc) is { } ageSeconds)
                return ageSeconds < HeartbeatStaleSeconds(view?.HeartbeatSeconds ?? 0);
            // With no heartbeat yet, the engine is fresh only within 10 minutes of StartedUtc;
            // without a start time it is stale.
            return status.StartedUtc is { } started && nowUtc - started < TimeSpan.FromMinutes(10);
        }
    }
}
