using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Selvedex.Bot.Ui;

/// <summary>
/// Small sparkline: draws a series of values as a line with a soft fill and max/min labels.
/// Redraws on size or value changes.
/// </summary>
public sealed class SparkChart : FrameworkElement
{
    /// <summary>
    /// Font fallback list: if the first family is not installed, WPF tries the next one.
    /// </summary>
    private static readonly Typeface LabelFace = new("Cascadia Mono, Consolas");

    /// <summary>
    /// AffectsRender makes assigning a new list trigger OnRender. Changing items inside the same
    /// list instance does not redraw, so callers must pass a new list.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(SparkChart),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowScaleProperty =
        DependencyProperty.Register(nameof(ShowScale), typeof(bool), typeof(SparkChart),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(SparkChart),
            new FrameworkPropertyMetadata("nessun dato", FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double>? Values
    {
        get => (IReadOnlyList<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    // ShowScale sets whether the minimum/maximum labels are shown.
    public bool ShowScale
    {
        get => (bool)GetValue(ShowScaleProperty);
        set => SetValue(ShowScaleProperty, value);
    }

    // EmptyText sets the text shown when there are not enough values to draw.
    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    // OnRender draws the value line, area, and minimum/maximum labels.
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Below 5 px in either direction there is no room to draw anything useful, so nothing is
        // drawn, not even the empty text.
        if (w <= 4 || h <= 4)
        {
            return;
        }

        var values = Values;
        // At least two points are needed, because X divides by Count - 1.
        if (values == null || values.Count < 2)
        {
            DrawCenteredText(dc, EmptyText, w, h);
            return;
        }

        var lo = double.MaxValue;
        var hi = double.MinValue;
        // NaN and infinities are left out of the scale. They are still passed to Y below, so they
        // produce non-finite points in the geometry.
        foreach (var value in values)
        {
            if (!double.IsFinite(value))
            {
                continue;
            }

            lo = Math.Min(lo, value);
            hi = Math.Max(hi, value);
        }

        // lo > hi only when every value was non-finite, since lo and hi were never updated.
        if (lo > hi)
        {
            DrawCenteredText(dc, EmptyText, w, h);
            return;
        }

        var span = hi - lo;
        // Guards the division in Y. For example, a flat series at 2000 gives span 2, so the range
        // becomes 1999 to 2001 and the line sits at mid-height.
        if (span <= 0)
        {
            // Constant series: widen by 0.1% of the value (at least 1) for a centred flat line.
            span = Math.Max(Math.Abs(hi) * 0.001, 1);
            lo -= span / 2;
            hi += span / 2;
            span = hi - lo;
        }

        // 8 px above and 8 px below the plot. This matches the 8 offset in Y and the label rows at
        // y 2 and h - 16.
        var plotH = h - 16; // space for the labels above and below
        if (plotH < 1)
        {
            plotH = 1;
        }

        // Helpers: pixel projection of the series.
        double X(int i) => i / (double)(values.Count - 1) * w;
        double Y(double v) => 8 + (1 - (v - lo) / span) * plotH;

        // Tone of the line: green if the last value is not lower, pink if lower.
        var up = values[^1] >= values[0];
        var tone = up
            ? Palette.Up.Color
            : Palette.Down.Color;

        // Area + line geometry.
        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(new Point(X(0), Y(values[0])), isFilled: false, isClosed: false);
            for (var i = 1; i < values.Count; i++)
            {
                g.LineTo(new Point(X(i), Y(values[i])), isStroked: true, isSmoothJoin: true);
            }
        }
        // Frozen geometries and brushes cannot be changed and avoid change tracking. They are
        // rebuilt on every render anyway.
        line.Freeze();

        var area = new StreamGeometry();
        using (var g = area.Open())
        {
            // The area starts at the bottom-left corner, runs along the series and ends at the
            // bottom-right corner. The closed figure fills everything under the line.
            g.BeginFigure(new Point(X(0), h), isFilled: true, isClosed: true);
            for (var i = 0; i < values.Count; i++)
            {
                g.LineTo(new Point(X(i), Y(values[i])), isStroked: false, isSmoothJoin: false);
            }

            g.LineTo(new Point(w, h), isStroked: false, isSmoothJoin: false);
        }

        area.Freeze();

        // Vertical fade from alpha 70 at the top of the area to fully transparent at the bottom.
        var fill = new LinearGradientBrush(
            Color.FromArgb(70, tone.R, tone.G, tone.B),
            Color.FromArgb(0, tone.R, tone.G, tone.B),
            new Point(0, 0), new Point(0, 1));
        fill.Freeze();

        var stroke = new SolidColorBrush(tone);
        stroke.Freeze();
        var pen = new Pen(stroke, 1.8);
        pen.Freeze();

        dc.DrawGeometry(fill, null, area);
        dc.DrawGeometry(null, pen, line);

        if (ShowScale)
        {
            // Max at top left, min at bottom left.
            DrawLabel(dc, hi.ToString("N2", CultureInfo.CurrentCulture), 4, 2);
            DrawLabel(dc, lo.ToString("N2", CultureInfo.CurrentCulture), 4, h - 16);
        }
    }

    // DrawLabel draws a short chart scale label.
    private void DrawLabel(DrawingContext dc, string text, double x, double y)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            LabelFace, 10, Palette.Faint, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(x, y));
    }

    // DrawCenteredText draws the empty-state message in the center of the chart.
    private void DrawCenteredText(DrawingContext dc, string text, double w, double h)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            LabelFace, 11, Palette.Faint, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // If the text is wider than the control, x goes negative and the text is clipped on both
        // sides.
        dc.DrawText(ft, new Point((w - ft.Width) / 2, (h - ft.Height) / 2));
    }
}
