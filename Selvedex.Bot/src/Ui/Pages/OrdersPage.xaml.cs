using System.Windows.Controls;

namespace Selvedex.Bot.Ui.Pages;

/// <summary>
/// Live page bound to the open-order snapshot.
/// </summary>
public partial class OrdersPage : UserControl
{
    public OrdersPage()
    {
        // Display comes entirely from bindings in XAML; the code-behind holds no logic.
        InitializeComponent();
    }
}
