/*
 * Value types a setting can hold, from text to lists.
 */
namespace Selvedex.Engine.Settings;

/// <summary>The value type of a setting.</summary>
public enum SettingKind
{
    Text,
    Integer,
    Number,
    Boolean,
    Choice,
    List,
}
