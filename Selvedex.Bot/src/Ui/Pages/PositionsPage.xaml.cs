using System.Windows;
using System.Windows.Controls;

namespace Selvedex.Bot.Ui.Pages;

/// <summary>
/// Live position monitor: each row carries its own close button, which calls
/// <see cref="IUiActions.ClosePositionAsync"/> for that row's instrument.
/// </summary>
public partial class PositionsPage : UserControl
{
    public PositionsPage()
    {
        InitializeComponent();
    }

    /// <summary>Action surface supplied by the shell; null only before supply (never expected at run time).</summary>
    public IUiActions? Actions
    {
        get;
        set;
    }

    // OnClosePosition requests the close of the row's instrument and disables its button until the request completes.
    private async void OnClosePosition(object sender, RoutedEventArgs e)
    {
        // Rows with an empty or missing symbol do nothing.
        if (sender is not FrameworkElement { Tag: string instrument } button ||
            instrument.Length == 0)
        {
            return;
        }

        // Disabling the button stops repeat clicks from sending a second close request for the
        // same row while one is in progress.
        button.IsEnabled = false;
        try
        {
            // With no Actions supplied, the button is just disabled and re-enabled.
            if (Actions != null)
            {
                await Actions.ClosePositionAsync(instrument);
            }
        }
        finally
        {
            // The button is re-enabled even if the request throws. The exception still escapes the
            // async void handler.
            button.IsEnabled = true;
        }
    }
}
