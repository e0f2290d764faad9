/*
 * Writes a money field rounded to cents, or JSON null when the value is NaN or infinite.
 */
namespace Selvedex.Engine.Baskets;

public sealed partial class Ledger
{
    /// <summary>Scrive il valore arrotondato al centesimo nel campo JSON, o null se non è finito.</summary>
    internal static void MoneyOrNull(System.Text.Json.Utf8JsonWriter w, string name, double v)
    {
        if (double.IsFinite(v))
        {
            // Math.Round's default midpoint rule applies to the binary double value, so results
            // like 2.675 may round down.
            w.WriteNumber(name, System.Math.Round(v, 2));
            return;
        }

        w.WriteNull(name);
    }
}
