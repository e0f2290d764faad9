/*
 * Describes a manual command as a kind plus a free-text argument and a reason. IsCritical selects
 * the commands that close positions or stop the engine, Describe gives a short label, and
 * ForeignChoice reads the argument as a three-way choice.
 */
namespace Selvedex.Engine
{
    /// <summary>Comando manuale verso l'engine. <c>Argument</c> è la parte variabile del comando
    /// (ad esempio la posizione da chiudere).</summary>
    public sealed record EngineCommand(
        EngineCommandKind Kind, string Argument = "", string Reason = "")
    {
        public const string CloseAll = "chiudi";
        public const string KillWithForeign = "esterne";
        public const string KillBotOnly = "solo-bot";

        /// <summary>I comandi critici: kill-switch, chiusure, chiusura dei residui e bonifiche
        /// di chiusura (<c>close:</c>).</summary>
        public bool IsCritical =>
            Kind is EngineCommandKind.KillSwitch or EngineCommandKind.Close or EngineCommandKind.CloseResidue
            || (Kind == EngineCommandKind.Bonifica
                && Argument.StartsWith("close:", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only Close puts the argument in the label; kinds without a case fall back to the enum
        /// name.
        /// </summary>
        public string Describe() => Kind switch
        {
            EngineCommandKind.KillSwitch => "kill-switch",
            EngineCommandKind.Close => $"chiusura di {Argument}",
            EngineCommandKind.CloseResidue => "chiusura dei residui",
            EngineCommandKind.Bonifica => "chiusura di una gamba orfana (bonifica)",
            _ => $"{Kind}",
        };

        /// <summary>Scelta sulle posizioni esterne: false con la frase esatta
        /// <see cref="KillBotOnly"/>, true se l'argomento le nomina, null altrimenti.
        /// </summary>
        public static bool? ForeignChoice(string argument)
        {
            // A null argument is treated as empty, and trimming makes " solo-bot " match exactly.
            var t = (argument ?? string.Empty).Trim();
            if (t.Equals(KillBotOnly, StringComparison.OrdinalIgnoreCase)) return false;
            // This is a substring test, so "esterne" or "close foreign" give true; any other text
            // gives null, leaving the choice open.
            if (t.Contains("estern", StringComparison.OrdinalIgnoreCase)
                || t.Contains("foreign", StringComparison.OrdinalIgnoreCase)) return true;
            return null;
        }
    }
}
