/*
 * Maps the settings tab's HTTP endpoints onto WebContext. GET describes the configuration
 * documents and POST saves them, while every secret action calls one Settings method and passes
 * its outcome to SecretAsync. Each secret endpoint first calls SampleRefusedAsync, which in demo
 * mode answers 400 before the body is read, so nothing reaches Settings. All replies go through
 * WriteAsync, which sets the status, the JSON content type and no-store before writing.
 * ReadEditsAsync turns a flat or nested JSON body into a case-insensitive text dictionary for
 * ApplyAsync.
 */
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Engine;
using Selvedex.Engine.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Selvedex.Server.Web;

/// <summary>
/// La scheda Impostazioni dell'interfaccia: leggere e salvare i documenti di configurazione
/// su <see cref="WebContext.Settings"/>, e gestire i segreti (<c>POST/DELETE /api/settings/keys</c>,
/// <c>/api/settings/telegram-token</c>, <c>/api/settings/telegram-test</c>,
/// <c>/api/settings/secrets/unlock</c>, <c>/api/settings/secrets/reset</c>,
/// <c>/api/settings/restore</c>) — Selvedex.Engine possiede validazione, scrittura e store dei
/// segreti; qui solo il trasporto HTTP. In modalità dimostrativa tutto si vede e nulla si scrive.
/// </summary>
internal static class SettingsApi
{
    /// <summary>Registra gli endpoint delle impostazioni.</summary>
    public static void Map(WebApplication app, WebContext ctx)
    {
        app.MapGet("/api/settings", async http =>
        {
            // In demo mode the description is built from the read-only snapshot instead of
            // ctx.Settings.Describe, so the page still shows values while nothing is writable.
            await WriteAsync(http, StatusCodes.Status200OK, ctx.Sample ? SampleDescription(ctx) : ctx.Settings.Describe()).ConfigureAwait(false);
        });

        app.MapPost("/api/settings", async http =>
        {
            SettingsResult result;
            if (ctx.Sample)
            {
                // The demo refusal keeps the full reply shape: no per-file results, no errors and
                // restart "none". The client parses it like any other save.
                result = new SettingsResult(false, SampleRefused, Array.Empty<SettingsPathResult>(), "none", new Dictionary<string, string>());
            }
            else
            {
                // An empty or malformed body yields no edits, and that empty dictionary still goes
                // to ApplyAsync.
                var (edits, confirm) = await ReadEditsAsync(http).ConfigureAwait(false);
                result = await ctx.Settings.ApplyAsync(edits, confirm, http.RequestAborted).ConfigureAwait(false);
            }
            // The HTTP status comes from the result itself, so failures and successes share one
            // body layout.
            await WriteAsync(http, result.HttpStatus, Json.Object(w =>
            {
                w.WriteBoolean("ok", result.Ok);
                w.WriteString("message", result.Message);
                w.WriteStartArray("results");
                foreach (var file in result.Results)
                {
                    w.WriteStartObject();
                    w.WriteString("path", file.Path);
                    w.WriteString("applied", file.Applied);
                    w.WriteString("message", file.Message);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteString("restart", result.Restart);
                // needsPhrase is a flag derived from restart and is true only when restart equals
                // "needsPhrase". SecretAsync emits the same pair.
                w.WriteBoolean("needsPhrase", result.Restart == "needsPhrase");
                w.WriteStartObject("errors");
                // Errors become one object keyed by setting path, with the message as the value.
                foreach (var (path, text) in result.Errors)
                {
                    w.WriteString(path, text);
                }
                w.WriteEndObject();
                // Version is read after the apply has completed, not before it.
                w.WriteNumber("version", ctx.Settings.Version);
            })).ConfigureAwait(false);
        });

        // i segreti: credenziali, token Telegram, sblocco, reset e ripristino — con la
        // stessa mappa esito→HTTP dei documenti di configurazione (in sample, niente scritture)
        app.MapPost("/api/settings/keys", async http =>
        {
            // The demo check runs before the body is read, so in demo mode the body is never
            // parsed.
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var body = await Json.BodyAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false);
            // Fields absent from the body arrive as the lookup's default value, so a partial body
            // still reaches SaveKeysAsync.
            var result = await ctx.Settings.SaveKeysAsync(
                body.GetValueOrDefault("account"),
                body.GetValueOrDefault("apiKey"),
                body.GetValueOrDefault("userKey"),
                body.GetValueOrDefault("confirm"),
                http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapDelete("/api/settings/keys", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            // The account is taken from the query string; no body is read for a deletion.
            var result = await ctx.Settings.DeleteKeysAsync(http.Request.Query["account"], http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapPost("/api/settings/telegram-token", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var body = await Json.BodyAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false);
            var result = await ctx.Settings.SaveTelegramTokenAsync(body.GetValueOrDefault("token"), http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapDelete("/api/settings/telegram-token", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var result = await ctx.Settings.DeleteTelegramTokenAsync(http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapPost("/api/settings/telegram-test", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var result = await ctx.Settings.TelegramTestAsync(http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapPost("/api/settings/secrets/unlock", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var body = await Json.BodyAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false);
            // Unlock passes only the body's "previous" field, which is the default value when
            // absent.
            var result = await ctx.Settings.UnlockAsync(body.GetValueOrDefault("previous"), http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapPost("/api/settings/secrets/reset", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            // Reset and restore take no parameters. Their outcome, including any restart need, is
            // returned through SecretAsync.
            var result = await ctx.Settings.ResetSecretsAsync(http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });

        app.MapPost("/api/settings/restore", async http =>
        {
            if (await SampleRefusedAsync(http, ctx).ConfigureAwait(false))
            {
                return;
            }
            var result = await ctx.Settings.RestoreAsync(http.RequestAborted).ConfigureAwait(false);
            await SecretAsync(http, ctx, result).ConfigureAwait(false);
        });
    }

    /// <summary>La descrizione per la modalità dimostrativa: i campi in sola lettura, nessun scrivibile.</summary>
    private static string SampleDescription(WebContext ctx)
    {
        // Engine status is read once, so the state and the live account come from the same
        // snapshot.
        var status = ctx.Read.Engine();
        // The account falls back to the configured run mode's account when there is no live
        // status.
        return SettingsRuntime.DescribeSample(ctx.Read.Secrets(), status.State, status.Live?.Account ?? ctx.Config.Run.Mode.Account(), ctx.Settings.Version);
    }

    private const string SampleRefused = "modalità dimostrativa (--sample): le impostazioni e i segreti non vengono salvati";

    /// <summary>Se la finestra è in modalità dimostrativa, risponde con il rifiuto e il motivo.</summary>
    private static async Task<bool> SampleRefusedAsync(HttpContext http, WebContext ctx)
    {
        if (!ctx.Sample)
        {
            return false;
        }
        // The refusal reuses SecretAsync with status 400 and restart "none", so every secret
        // endpoint answers demo mode the same way.
        await SecretAsync(http, ctx, new SecretActionResult(false, SampleRefused, "none", StatusCodes.Status400BadRequest)).ConfigureAwait(false);
        return true;
    }

    /// <summary>Scrive il risultato di un'operazione su segreti con il codice di stato dell'esito.</summary>
    private static Task SecretAsync(HttpContext http, WebContext ctx, SecretActionResult result) => WriteAsync(http, result.HttpStatus, Json.Result(result.Ok, result.Message, w =>
    {
        w.WriteString("restart", result.Restart);
        w.WriteBoolean("needsPhrase", result.Restart == "needsPhrase");
        w.WriteString("detail", result.Detail);
        w.WriteNumber("version", ctx.Settings.Version);
    }));

    private static async Task WriteAsync(HttpContext http, int status, string json)
    {
        // Status and headers are set before writing, because the response starts once the body is
        // written.
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json";
        // no-store keeps the browser from caching replies that can carry settings or secret-action
        // details.
        http.Response.Headers.CacheControl = "no-store";
        await http.Response.WriteAsync(json, http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Legge il corpo del salvataggio: il formato classico è un oggetto piatto
    /// (<c>{"config.main_account":"...","confirm":"..."}</c>), ma accetta anche la forma
    /// <c>{"edits":{...},"confirm":"..."}</c>. I valori possono essere testo, numero, booleano
    /// o array (uniti in testo, separati da virgola, per il validatore).
    /// </summary>
    internal static async Task<(Dictionary<string, string> Edits, string? Confirm)> ReadEditsAsync(HttpContext http)
    {
        // Keys compare case-insensitively, so "Config.Main_Account" and "config.main_account"
        // merge into one edit, and the later one in the body wins.
        var edits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? confirm = null;

        using var reader = new StreamReader(http.Request.Body, System.Text.Encoding.UTF8);
        // The whole body is read as UTF-8 text before parsing.
        var raw = await reader.ReadToEndAsync(http.RequestAborted).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (edits, confirm);
        }
        try
        {
            // Parsing throws on malformed JSON before any property is read, so the catch below
            // leaves the edits empty and confirm null.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A root that is an array, a string or a number yields no edits and no confirm.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (edits, confirm);
            }
            // confirm is taken from the root in both forms, and only when it is a string; a
            // numeric confirm is ignored.
            if (root.TryGetProperty("confirm", out var confirmElement) && confirmElement.ValueKind == JsonValueKind.String)
            {
                confirm = confirmElement.GetString();
            }
            // la forma con "edits" annidato, o il piatto classico (le chiavi riservate non sono modifiche)
            var nested = root.TryGetProperty("edits", out var editsElement) && editsElement.ValueKind == JsonValueKind.Object;
            // If "edits" is present but is not an object, for example a string, the body is
            // treated as flat and that key is skipped below.
            var source = nested ? editsElement : root;
            foreach (var property in source.EnumerateObject())
            {
                if (!nested && (property.Name is "confirm" or "edits"))
                {
                    continue; // solo nella forma con "edits" annidato questi possono essere chiavi di modifica vere
                }
                // Values become text for the validator. Strings stay as they are, booleans become
                // "true" or "false", null becomes empty, and numbers and objects keep their raw
                // JSON. For example, ["a", 2, true] becomes "a,2,true", and 1.50 stays "1.50"
                // because the raw text keeps its form.
                edits[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Array => string.Join(",", property.Value.EnumerateArray().Select(static e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())),
                    JsonValueKind.Null => string.Empty,
                    _ => property.Value.GetRawText(),
                };
            }
        }
        catch (JsonException)
        {
            // corpo non JSON: si ignora e l'edit risulta senza modifiche
        }
        return (edits, confirm);
    }
}
