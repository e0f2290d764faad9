/*
 * One section of the Settings page: a key, a title, a description, the file its fields are written
 * to and whether it belongs to the advanced view, with the ordered list of its fields.
 */
namespace Selvedex.Engine.Settings;

/// <summary>Un gruppo di impostazioni della pagina, con i suoi campi nell'ordine in cui compaiono.</summary>
/// <param name="Key">Chiave stabile del gruppo (es. <c>esecuzione</c>).</param>
/// <param name="Title">Titolo mostrato.</param>
/// <param name="Description">Testo sotto il titolo.</param>
/// <param name="Target">Il file in cui finiscono i campi del gruppo.</param>
/// <param name="IsAdvanced">Vero per il gruppo che la pagina mostra fra le avanzate.</param>
public sealed record SettingGroup(
    string Key,
    string Title,
    string Description,
    SettingTarget Target,
    bool IsAdvanced = false)
{
    /// <summary>I campi del gruppo, nell'ordine in cui il catalogo li aggiunge.</summary>
    public List<SettingField> Fields { get; } = [];
}
