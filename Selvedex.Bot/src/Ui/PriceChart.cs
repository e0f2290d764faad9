using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Selvedex.Bot.Ui;

/// <summary>
/// Price chart of one symbol, drawn from the <see cref="SymbolChartViewModel"/> in its
/// DataContext: the broker's bars as candles, or our own live prices as a line.
/// Redraws when the view model publishes a new series or the mode changes.
/// </summary>
public sealed class PriceChart : FrameworkElement
{
    private static readonly Typeface LabelFace = new("Cascadia Mono, Consolas");

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(PriceChartMode), typeof(PriceChart),
            new FrameworkPropertyMetadata(PriceChartMode.Candles, FrameworkPropertyMetadataOptions.AffectsRender));

    private SymbolChartViewModel? _chart;

    public PriceChart()
    {
        // The chart follows whatever view model the window or the list cell hands down.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Candles (the bar history) or Live (the prices seen since the start).</summary>
    public PriceChartMode Mode
    {
        get => (PriceChartMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooked first, so an old view model does not keep this control alive.
        if (_chart != null)
        {
            _chart.PropertyChanged -= OnChartChanged;
        }

        _chart = DataContext as SymbolChartViewModel;
        if (_chart != null)
        {
            _chart.PropertyChanged += OnChartChanged;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// The series are swapped as new list instances, so a change of Closes or Live is a new
    /// picture; the other figures do not change what is drawn.
    /// </summary>
    private void OnChartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SymbolChartViewModel.Closes) or nameof(SymbolChartViewModel.Live))
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 4 || h <= 4)
        {
            return;
        }

        // A transparent background makes the whole area hit-testable, like a panel.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        var chart = _chart;
        if (chart == null)
        {
            DrawCenteredText(dc, "nessun dato", w, h);
            return;
        }

        if (Mode == PriceChartMode.Live)
        {
            DrawLive(dc, chart.Live, w, h);
        }
        else
        {
            DrawCandles(dc, chart, w, h);
        }
    }

    private void DrawCandles(DrawingContext dc, SymbolChartViewModel chart, double w, double h)
    {
        var opens = chart.Opens;
        var highs = chart.Highs;
        var lows = chart.Lows;
        var closes = chart.Closes;
        // The four lists come from the same bars; the shortest decides, so a mismatch never
        // reads past an end.
        var n = Math.Min(Math.Min(opens.Count, highs.Count), Math.Min(lows.Count, closes.Count));
        if (n < 2)
        {
            DrawCenteredText(dc, "nessuna barra", w, h);
            return;
        }

        if (!Range(lows, highs, n, out var lo, out var hi))
        {
            DrawCenteredText(dc, "nessuna barra", w, h);
            return;
        }

        var plotH = Math.Max(1, h - 16);
        var span = hi - lo;
        double Y(double v) => 8 + (1 - (v - lo) / span) * plotH;

        // Each bar gets an equal slot; the body takes 60% of it, at least one pixel.
        var slot = w / n;
        var body = Math.Max(1, slot * 0.6);
        var up = new Pen(Palette.Up, 1);
        up.Freeze();
        var down = new Pen(Palette.Down, 1);
        down.Freeze();

        for (var i = 0; i < n; i++)
        {
            if (!double.IsFinite(opens[i]) || !double.IsFinite(closes[i]) || !double.IsFinite(highs[i]) || !double.IsFinite(lows[i]))
            {
                continue;
            }

            var rising = closes[i] >= opens[i];
            var pen = rising ? up : down;
            var x = (i + 0.5) * slot;
            dc.DrawLine(pen, new Point(x, Y(highs[i])), new Point(x, Y(lows[i])));

            // A flat bar still shows a one-pixel body.
            var top = Y(Math.Max(opens[i], closes[i]));
            var bottom = Y(Math.Min(opens[i], closes[i]));
            dc.DrawRectangle(rising ? Palette.Up : Palette.Down, null,
                new Rect(x - body / 2, top, body, Math.Max(1, bottom - top)));
        }

        DrawScale(dc, lo, hi, h);
    }

    private void DrawLive(DrawingContext dc, IReadOnlyList<double> values, double w, double h)
    {
        if (values.Count < 2 || !Range(values, values, values.Count, out var lo, out var hi))
        {
            DrawCenteredText(dc, "nessun prezzo live", w, h);
            return;
        }

        var plotH = Math.Max(1, h - 16);
        var span = hi - lo;
        double X(int i) => i / (double)(values.Count - 1) * w;
        double Y(double v) => 8 + (1 - (v - lo) / span) * plotH;

        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            var started = false;
            for (var i = 0; i < values.Count; i++)
            {
                // Gaps (non-finite prices) are skipped rather than drawn as spikes.
                if (!double.IsFinite(values[i]))
                {
                    continue;
                }

                var point = new Point(X(i), Y(values[i]));
                if (!started)
                {
                    g.BeginFigure(point, isFilled: false, isClosed: false);
                    started = true;
                }
                else
                {
                    g.LineTo(point, isStroked: true, isSmoothJoin: true);
                }
            }
        }

        line.Freeze();
        var pen = new Pen(values[^1] >= values[0] ? Palette.Up : Palette.Down, 1.5);
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);

        DrawScale(dc, lo, hi, h);
    }

    /// <summary>
    /// Lowest of <paramref name="lows"/> and highest of <paramref name="highs"/> over the first
    /// <paramref name="n"/> finite values; a flat range is widened by 0.1% (at least 1) so the
    /// scale never divides by zero. False when no value is finite.
    /// </summary>
    private static bool Range(IReadOnlyList<double> lows, IReadOnlyList<double> highs, int n, out double lo, out double hi)
    {
        lo = double.MaxValue;
        hi = double.MinValue;
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(lows[i]))
            {
                lo = Math.Min(lo, lows[i]);
            }

            if (double.IsFinite(highs[i]))
            {
                hi = Math.Max(hi, highs[i]);
            }
        }

        if (lo > hi)
        {
            return false;
        }

        if (hi - lo <= 0)
        {
            var pad = Math.Max(Math.Abs(hi) * 0.001, 1);
            lo -= pad / 2;
            hi += pad / 2;
        }

        return true;
    }

    // DrawScale writes the highest price at the top left and the lowest at the bottom left.
    private void DrawScale(DrawingContext dc, double lo, double hi, double h)
    {
        DrawLabel(dc, hi.ToString("N2", CultureInfo.CurrentCulture), 4, 2, 10);
        DrawLabel(dc, lo.ToString("N2", CultureInfo.CurrentCulture), 4, h - 16, 10);
    }

    private void DrawLabel(DrawingContext dc, string text, double x, double y, double size)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            LabelFace, size, Palette.Faint, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(x, y));
    }

    private void DrawCenteredText(DrawingContext dc, string text, double w, double h)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            LabelFace, 11, Palette.Faint, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point((w - ft.Width) / 2, (h - ft.Height) / 2));
    }
}
