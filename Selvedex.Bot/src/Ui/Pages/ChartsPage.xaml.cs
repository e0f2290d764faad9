using System;
using System.Windows;
using System.Windows.Controls;

namespace Selvedex.Bot.Ui.Pages;

/// <summary>
/// Charting page. The symbol grid is the page's static XAML <c>ItemsControl</c>; this code-behind owns the
/// chart interaction: the candles/live mode, which repaints every cell, and popping one symbol out
/// to its own window through <see cref="IUiActions"/>.
/// </summary>
public partial class ChartsPage : UserControl
{
    public static readonly DependencyProperty ChartModeProperty =
        DependencyProperty.Register(nameof(ChartMode), typeof(PriceChartMode), typeof(ChartsPage),
            new FrameworkPropertyMetadata(PriceChartMode.Candles));

    public ChartsPage()
    {
        InitializeComponent();
    }

    /// <summary>Action surface supplied by the shell.</summary>
    public IUiActions? Actions { get; set; }

    /// <summary>
    /// Candles/live mode shared by every mini chart cell: binding it into each cell's chart control
    /// lets switching repaint the whole page at once.
    /// </summary>
    public PriceChartMode ChartMode
    {
        get => (PriceChartMode)GetValue(ChartModeProperty);
        set => SetValue(ChartModeProperty, value);
    }

    /// <summary>Switches every mini chart at once: candles (full history) or live. During XAML parse the <c>Checked</c> handler may run before <c>LiveMode</c> is connected, hence the early return.</summary>
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked="True" on CandleMode fires Checked while the XAML is still being loaded,
        // before the LiveMode field is assigned.
        if (LiveMode == null)
        {
            return;
        }

        ChartMode = LiveMode.IsChecked == true
            ? PriceChartMode.Live
            : PriceChartMode.Candles;
    }

    /// <summary>Pops the cell's symbol out to its own chart window.</summary>
    private void OnPopOut(object sender, RoutedEventArgs e)
    {
        // The Tag binding can be null or empty while the cell is being built. Those clicks are
        // ignored.
        if (sender is FrameworkElement { Tag: string symbol } && symbol.Length > 0)
        {
            // Nothing opens if the shell has not supplied Actions.
            Actions?.OpenChartWindow(symbol);
        }
    }
}
