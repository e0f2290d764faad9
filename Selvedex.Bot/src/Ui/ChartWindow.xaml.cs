using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The main chart. Its only job is to switch the plot between the broker's candles
/// and our own live record.
/// </summary>
public partial class ChartWindow : Window
{
	public ChartWindow(SymbolChartViewModel chart)
	{
		ArgumentNullException.ThrowIfNull(chart);
		InitializeComponent();

		DataContext = chart;
		Title = chart.Symbol + " — Selvedex";
	}

	/// <summary>The symbol this window shows.</summary>
	public string Symbol => ((SymbolChartViewModel)DataContext).Symbol;

	private void OnModeChanged(object sender, RoutedEventArgs e)
	{
		// Checked fires for the default-checked CandleMode during InitializeComponent, before the
		// Chart field is assigned, so the handler must tolerate a null Chart.
		if (Chart == null)
		{
			return;
		}

		// Only the live button's state is read, so either radio firing Checked yields the right
		// mode.
		Chart.Mode = LiveMode.IsChecked == true ? PriceChartMode.Live : PriceChartMode.Candles;
	}
}
