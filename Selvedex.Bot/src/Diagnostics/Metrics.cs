/*
 * Holds run-wide event counters and two latency histograms that callers record into directly. Each
 * counter is updated with an atomic increment, so any thread can count. Summary formats only the
 * counters.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Bot.Diagnostics;

/// <summary>Whole-run counters and latency histograms, printed in the periodic status line.</summary>
public sealed class Metrics
{
    /// <summary>
    /// Written only through the Count methods and read only through the properties, both via
    /// Interlocked.
    /// </summary>
    private long _trades;
    private long _quotes;
    private long _bars;
    private long _signals;
    private long _ordersSubmitted;
    private long _ordersFilled;
    private long _orderErrors;
    private long _riskRejects;
    private long _exits;

    public long Trades => Interlocked.Read(ref _trades);
    public long Quotes => Interlocked.Read(ref _quotes);
    public long Bars => Interlocked.Read(ref _bars);
    public long Signals => Interlocked.Read(ref _signals);
    public long OrdersSubmitted => Interlocked.Read(ref _ordersSubmitted);
    public long OrdersFilled => Interlocked.Read(ref _ordersFilled);
    public long OrderErrors => Interlocked.Read(ref _orderErrors);
    public long RiskRejects => Interlocked.Read(ref _riskRejects);

    /// <summary>Bar close -> decision produced: how long the strategy spends on one bar.</summary>
    public LatencyHistogram BarToSignal { get; } = new("bar->signal");

    /// <summary>Decision produced -> order accepted by the broker: the end-to-end trigger latency.</summary>
    public LatencyHistogram SignalToOrder { get; } = new("signal->order");

    public long Exits => Interlocked.Read(ref _exits);

    public void CountTrade() => Interlocked.Increment(ref _trades);
    public void CountQuote() => Interlocked.Increment(ref _quotes);
    public void CountBar() => Interlocked.Increment(ref _bars);
    public void CountSignal() => Interlocked.Increment(ref _signals);
    public void CountOrderSubmitted() => Interlocked.Increment(ref _ordersSubmitted);
    public void CountOrderFilled() => Interlocked.Increment(ref _ordersFilled);
    public void CountOrderError() => Interlocked.Increment(ref _orderErrors);
    public void CountRiskReject() => Interlocked.Increment(ref _riskRejects);
    public void CountExit() => Interlocked.Increment(ref _exits);

    /// <summary>
    /// Each counter is read separately, so under concurrent counting the line is not one consistent
    /// snapshot. The trade counter is labelled ticks, and the histograms are not included.
    /// </summary>
    public string Summary()
    {
        var sb = new StringBuilder(256);
        sb.Append(CultureInfo.InvariantCulture, $"ticks={Trades} quotes={Quotes} bars={Bars} ")
          .Append(CultureInfo.InvariantCulture, $"signals={Signals} orders={OrdersSubmitted} fills={OrdersFilled} ")
          .Append(CultureInfo.InvariantCulture, $"exits={Exits} riskRejects={RiskRejects} errors={OrderErrors}");
        return sb.ToString();
    }
}
