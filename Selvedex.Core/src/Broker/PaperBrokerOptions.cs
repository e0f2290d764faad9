/*
 * Holds the paper broker's settings: starting balance, slippage and overnight cost in pips, and
 * the state-file path.
 */
namespace Selvedex.Core.Broker;

/// <summary>Parametri del broker simulato.</summary>
public sealed class PaperBrokerOptions
{
    public double StartingBalance { get; set; } = 10000d;
    public double SlippagePips { get; set; } = 0.3;
    public double OvernightPipsPerDay { get; set; } = 0.3;
    public string StatePath { get; set; } = string.Empty;
}
