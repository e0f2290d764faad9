namespace Selvedex.Bot.Ui;

/// <summary>
/// One card of the settings page: a title, a line saying what the group decides, and its
/// fields in the order they are shown.
/// </summary>
public sealed class SettingGroup(string title, string description)
{
    public string Title { get; } = title;

    public string Description { get; } = description;

    /// <summary>
    /// Get-only, so the catalogue can fill it with a collection initializer or with Add.
    /// </summary>
    public List<SettingField> Fields { get; } = new();
}
