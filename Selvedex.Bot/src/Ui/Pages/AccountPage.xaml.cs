using System;
using System.Windows;
using System.Windows.Controls;
using Selvedex.Core.Risk;

namespace Selvedex.Bot.Ui.Pages;

/// <summary>
/// Settings page, read-only synthesis of the configuration currently loaded by engine.
/// </summary>
public partial class AccountPage : UserControl
{
    public AccountPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reflects the limits loaded at startup, restart is required to change them, so there is no control here.
    /// </summary>
    public void Describe(RiskLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);

        // Text is set once per call. It does not update until Describe is called again.
        SizingText.Text = limits.DescribeSizing();
    }
}
