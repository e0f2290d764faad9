/*
 * Runs three core jobs end to end on files each test writes into its own temporary folder. The
 * first is a bar backtest of an EMA-cross strategy over semicolon CSV bars. The second converts a
 * tab-separated tick export into fixed-interval bid/ask bars and round-trips them through CSV. The
 * third is a basket backtest over bars made by that same conversion, ending in a trial record row.
 * xUnit builds a new instance for every test, so each test gets a fresh folder from the field
 * initialiser, and Dispose removes it with everything inside.
 */
using System.Globalization;
using System.Text;
using Selvedex.Core.Backtest;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Backtest;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Market;
using Selvedex.Core.Strategies;
using BarBacktestSettings = Selvedex.Core.Backtest.BacktestSettings;
using BasketBacktestSettings = Selvedex.Core.Baskets.Backtest.BacktestSettings;

namespace Selvedex.Tests.Core;

/// <summary>
/// The Core jobs no program starts (backtest, tick conversion, basket trial), run the way a caller
/// would, on files each test writes. PBO is covered in StatisticsTests.
/// </summary>
public sealed class CoreJobsTests : IDisposable
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every interpolated number whatever the
    /// machine's locale, so the written CSV and tick text parse the same everywhere.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Created once per test instance with a random suffix, so tests running in parallel never
    /// share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selvedex-corejobs-").FullName;

    /// <summary>
    /// The recursive delete removes every file the test wrote; xUnit calls it after each test
    /// because the class implements IDisposable.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void BarBacktestRunsEmaCrossOverCsvBars()
    {
        // One day of 1-min bars on a slow sine around 100: the fast EMA crosses the slow one both ways.
        var csv = new StringBuilder("Date;Open;High;Low;Close;Volume\n");
        // UTC kind is set so the loaded bars can be compared to it and their Kind checked below.
        var start = new DateTime(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);
        // Each bar opens at the previous close, so consecutive bars join with no gap; the first
        // opens at 100, the sine's value at i = 0.
        double previous = 100;
        for (int i = 0; i < 1440; i++)
        {
            // A period of 240 minutes gives six full swings of amplitude 3 over 1440 bars, enough
            // for repeated crossings of 5- and 20-bar averages.
            double close = 100 + 3 * Math.Sin(2 * Math.PI * i / 240);
            // High and low bracket open and close by 0.02, so every bar is consistent; volume is a
            // constant 5.
            csv.Append(Ci, $"{start.AddMinutes(i):yyyy-MM-dd HH:mm:ss};{previous};{Math.Max(previous, close) + 0.02};{Math.Min(previous, close) - 0.02};{close};5\n");
            previous = close;
        }
        string path = Path.Combine(_dir, "bars.csv");
        File.WriteAllText(path, csv.ToString());

        // The loader must read the first column as UTC: both the value and the Kind are checked
        // next.
        IReadOnlyList<Bar> bars = CsvBarSource.Load(path);
        Assert.Equal(1440, bars.Count);
        Assert.Equal(start, bars[0].TimeUtc);
        Assert.Equal(DateTimeKind.Utc, bars[0].TimeUtc.Kind);

        // Fast 5 and slow 20 set the warm-up that the entry-time check further down relies on.
        var strategy = StrategyFactory.Create("ema-cross", new StrategyParameters(new() { ["fast"] = 5, ["slow"] = 20 }));
        var replayer = new Replayer(new BarBacktestSettings { StartingEquity = 10_000 });
        // Starts below any valid progress, so the check after the run proves the callback fired
        // and last reported completion.
        double lastProgress = -1;
        replayer.OnProgress = p => lastProgress = p;
        BacktestReport report = replayer.Run([new BacktestSymbol("TEST", strategy)],
            new Dictionary<string, IReadOnlyList<Bar>> { ["TEST"] = bars });

        Assert.Equal(1.0, lastProgress);
        Assert.Equal(1440, report.BarsProcessed);
        Assert.Equal(start, report.FromUtc);
        Assert.NotEmpty(report.Trades);
        // Only long trades are expected from this strategy on this data.
        Assert.All(report.Trades, t => Assert.Equal(Side.Buy, t.Side));
        // Entries fill at the bar after the signal, so no trade opens on the first slow-EMA warm-up bars.
        Assert.All(report.Trades, t => Assert.True(t.EntryUtc >= start.AddMinutes(20) && t.ExitUtc > t.EntryUtc));
        // Start plus the sum of trade Pnl must equal end to six decimals, so nothing changes
        // equity outside the trades' Pnl.
        Assert.Equal(report.StartEquity + report.Trades.Sum(t => t.Pnl), report.EndEquity, 6);
        Assert.True(report.TotalFees > 0);
        // The rendered text must show the trade count in its aligned column, a per-symbol section
        // naming TEST, and the signal-exit reason.
        string text = report.Render();
        Assert.Contains($"trades          {report.Trades.Count}", text);
        Assert.Contains("per symbol:", text);
        Assert.Contains("TEST", text);
        Assert.Contains("signal exit", text);

        // A Unix-microsecond time is out of range: its row is dropped, the millisecond row kept.
        File.WriteAllText(path, "Date;Open;High;Low;Close\n1709510400000;1;1;1;1\n1709510400000000;1;1;1;1\n");
        // Loading again from the same path returns one bar, which shows the loader drops the bad
        // row instead of throwing.
        Assert.Single(CsvBarSource.Load(path));
    }

    [Fact]
    public void TickToBarsTurnsAnMt5ExportIntoBidAskBarFiles()
    {
        // Ticks from 10:00 up to 10:14:59.999 fall into this 15-minute bucket.
        var t0 = new DateTime(2024, 3, 4, 10, 0, 0, DateTimeKind.Utc);
        string ticks = Path.Combine(_dir, "EURUSD_ticks.tsv");
        File.WriteAllText(ticks,
            "<DATE> <TIME>\t<BID>\t<ASK>\t<LAST>\t<VOLUME>\t<FLAGS>\n" +
            "2024.03.04 10:00:00.100\t1.08500\t1.08510\t\t\t6\n" +
            "2024.03.04 10:05:00\t1.08540\t1.08550\t\t\t6\n" +
            // Only the bid moves: the ask carries over from the previous tick.
            "2024.03.04 10:09:59.999\t1.08480\t\t\t\t2\n" +
            "not a tick\n" +
            "2024.03.04 10:16:00.500\t1.08600\t1.08612\t\t\t6\n" +
            "2024.03.04 10:29:00\t1.08620\t1.08630\t\t\t6\n");

        var bars = new List<BidAskBar>();
        // Convert hands each finished bar to the callback and returns the counts; pip 0.0001 turns
        // price spreads into pips for MedianSpread.
        TickConversionSummary summary = TickToBars.Convert("EURUSD", ticks, TimeSpan.FromMinutes(15),
            (in BidAskBar b) => bars.Add(b), pip: 0.0001);

        // Six lines follow the header and all count as read, the junk line included; it is the one
        // skipped.
        Assert.Equal(6, summary.TicksRead);
        Assert.Equal(1, summary.TicksSkipped);
        // Ticks at 10:00, 10:05 and 10:09 form the 10:00 bar; 10:16 and 10:29 form the 10:15 bar.
        Assert.Equal(2, summary.Bars);
        Assert.Equal(t0, summary.FirstBarUtc);
        Assert.Equal(t0.AddMinutes(15), summary.LastBarUtc);
        // The two bars are 15 minutes apart, so no weekday gap over an hour is counted.
        Assert.Equal(0, summary.WeekdayGapsOverOneHour);

        BidAskBar first = bars[0];
        Assert.Equal(t0, first.TimeUtc);
        // Bid opens at 1.08500, peaks at 1.08540, and the third tick's 1.08480 is both low and
        // close.
        Assert.Equal((1.08500, 1.08540, 1.08480, 1.08480), (first.BidOpen, first.BidHigh, first.BidLow, first.BidClose));
        // The third tick reuses ask 1.08550, so the ask low stays 1.08510 and the close is
        // 1.08550.
        Assert.Equal((1.08510, 1.08550, 1.08510, 1.08550), (first.AskOpen, first.AskHigh, first.AskLow, first.AskClose));
        Assert.Equal(3, first.Ticks);
        // Tick spreads are 0.0001, 0.0001, then 1.08550 - 1.08480 = 0.0007 with the carried-over
        // ask; the bar spread is their plain mean.
        Assert.Equal((0.0001 + 0.0001 + 0.0007) / 3, first.SpreadMean, 9);
        // Second bar: spreads 0.00012 and 0.0001 average 0.00011. The bar spreads are then 0.0003
        // and 0.00011; the upper one, 0.0003, over the 0.0001 pip is the 3 checked next.
        Assert.Equal(0.00011, bars[1].SpreadMean, 9);
        // Median of the bar spreads (upper middle of two), in pips.
        Assert.Equal(3, summary.MedianSpread, 6);

        // FileName upper-cases the symbol: lowercase eurusd yields the candles_EURUSD_M15.csv name
        // checked next.
        string file = Path.Combine(_dir, BidAskBarCsv.FileName("eurusd", "M15"));
        Assert.EndsWith("candles_EURUSD_M15.csv", file);
        BidAskBarCsv.Write(file, bars);
        List<BidAskBar> back = BidAskBarCsv.Read(file);
        // The write-read round trip must keep time, prices, tick count and source for every bar.
        Assert.Equal(bars.Select(b => (b.TimeUtc, b.BidClose, b.AskHigh, b.Ticks, b.Source)), back.Select(b => (b.TimeUtc, b.BidClose, b.AskHigh, b.Ticks, b.Source)));
        // The spread mean is compared to seven decimals only, so the CSV may round it.
        Assert.Equal(bars[0].SpreadMean, back[0].SpreadMean, 7);
        // LastTime reads the final bar's open time back from the file, here 10:15.
        Assert.Equal(t0.AddMinutes(15), BidAskBarCsv.LastTime(file));
    }

    [Fact]
    public void BasketBacktestRunsOneTrialOverConvertedBars()
    {
        // EURUSD and USDCHF share the dollar (common factor f, opposite signs) and their product,
        // the synthetic EURCHF, reverts to its mean (x, an AR(1) with a half-life near 14 bars).
        // Three weeks of weekday M15 bars, each built by TickToBars from three ticks.
        var rng = new Random(11);
        // Box-Muller: two uniforms give one standard normal; 1 - NextDouble keeps the log argument
        // above zero.
        double Normal() => Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble());
        var eurusd = new StringBuilder("<DATE> <TIME>\t<BID>\t<ASK>\n");
        var usdchf = new StringBuilder("<DATE> <TIME>\t<BID>\t<ASK>\n");
        // f is the shared dollar random walk and x the mean-reverting part; both start at zero.
        double f = 0, x = 0;
        var start = new DateTime(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);
        // Ticks every five minutes give three per 15-minute bar; nineteen days from the Monday
        // start hold 15 weekdays once weekends are skipped.
        for (DateTime t = start; t < start.AddDays(19); t = t.AddMinutes(5))
        {
            if (t.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            f += 0.0003 * Normal();
            x = 0.97 * x + 0.0002 * Normal();
            // EURUSD carries +f and USDCHF -f, so their product is 1.08 × 0.88 × exp(x): the
            // factor cancels and the synthetic cross moves only with x.
            double a = 1.08 * Math.Exp(f + x / 2), b = 0.88 * Math.Exp(-f + x / 2);
            // The ask sits a fixed 0.8 pip above the bid for EURUSD and 1.2 pips for USDCHF;
            // prices print with five decimals.
            eurusd.Append(Ci, $"{t:yyyy.MM.dd HH:mm:ss}\t{a:F5}\t{a + 0.00008:F5}\n");
            usdchf.Append(Ci, $"{t:yyyy.MM.dd HH:mm:ss}\t{b:F5}\t{b + 0.00012:F5}\n");
        }
        foreach ((string symbol, StringBuilder text) in new[] { ("EURUSD", eurusd), ("USDCHF", usdchf) })
        {
            string tickFile = Path.Combine(_dir, symbol + ".tsv");
            File.WriteAllText(tickFile, text.ToString());
            var bars = new List<BidAskBar>();
            // Each symbol's bars are written under the name FileName gives, in the folder the load
            // below reads from.
            TickToBars.Convert(symbol, tickFile, TimeSpan.FromMinutes(15), (in BidAskBar bar) => bars.Add(bar), PipMath.Pip(symbol));
            BidAskBarCsv.Write(Path.Combine(_dir, BidAskBarCsv.FileName(symbol, "M15")), bars);
        }

        var config = new BasketStrategyConfig
        {
            Baskets = [new BasketDefinition { A = "EURUSD", B = "USDCHF" }],
        };
        MarketData data = MarketData.Load(_dir, config.Symbols(false));
        // 15 weekdays × 96 fifteen-minute bars per day = 1440 bars per symbol.
        Assert.Equal(15 * 96, data.Bars["EURUSD"].Count);
        // Looking up usdchf in lower case shows the bar dictionary ignores symbol case.
        Assert.Equal(data.Bars["EURUSD"].Count, data.Bars["usdchf"].Count);

        BacktestResult result = BasketBacktest.Run(data, config, PresetName.Aggressive, new BasketBacktestSettings { StartingBalance = 10_000 }, "t001");

        Assert.Equal("t001", result.TrialId);
        Assert.Equal(15 * 96, result.Bars);
        // One equity point per trading day and one return between each pair of consecutive points:
        // 15 days give 14 returns.
        Assert.Equal(15, result.DailyEquity.Length);
        Assert.Equal(14, result.DailyReturns.Length);
        Assert.NotEmpty(result.Trades);
        Assert.All(result.Trades, t => Assert.Equal("EURUSD/USDCHF", t.Basket));
        Assert.Equal(10_000 + result.PnlNet, result.FinalEquity, 6);
        Assert.InRange(result.Psr, 0, 1);
        // From a week in: the first week's bars are passed over, the other two weeks run.
        var late = BasketBacktest.Run(data, config, PresetName.Aggressive, new BasketBacktestSettings { StartingBalance = 10_000, From = start.AddDays(7) }, "t002");
        // Starting seven calendar days later drops the first five weekdays: 10 × 96 = 960 bars.
        Assert.Equal(10 * 96, late.Bars);

        // The preset supplies the name, entry z, stop z and take-profit; every other column comes
        // straight from the config.
        BasketPreset preset = config.Effective(PresetName.Aggressive);
        var trial = new TrialRecord("t001", preset.Name, config.SignalMode, config.ExitMode, config.AveragingMode,
            config.LotMultiplier, preset.ZIn, config.ZOut, preset.ZStop, preset.TpPips, config.Window, config.RhoMin,
            config.CostMultiple, BasketStop: true, result);
        string[] header = TrialRecord.Header.Split(';');
        // The note contains a semicolon, and ToCsv replaces it with a comma, so the row keeps as
        // many fields as the header.
        string[] row = trial.ToCsv(dsr: 0.5, "prova; una riga").Split(';');
        Assert.Equal(header.Length, row.Length);
        Assert.Equal("t001", row[0]);
        Assert.Equal("Aggressive", row[Array.IndexOf(header, "preset")]);
        // The aggressive preset's entry threshold prints with invariant culture as 1.5.
        Assert.Equal("1.5", row[Array.IndexOf(header, "z_in")]);
        Assert.Equal(result.Count.ToString(Ci), row[Array.IndexOf(header, "n_baskets")]);
        Assert.Equal("0.5", row[Array.IndexOf(header, "dsr")]);
        Assert.Equal("prova, una riga", row[^1]);
    }
}
