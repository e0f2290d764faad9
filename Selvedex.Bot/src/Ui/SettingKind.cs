namespace Selvedex.Bot.Ui;

/// <summary>Tipo di valore di un'impostazione modificabile.</summary>
public enum SettingKind
{
    /// <summary>
    /// Text is the zero value, so an unset kind defaults to plain text.
    /// </summary>
    Text = 0,
    Integer = 1,
    Number = 2,
    Percent = 3,
    Boolean = 4,
    Choice = 5,
}
