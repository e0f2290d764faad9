using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Selvedex.Bot.Ui.Pages;

/// <summary>
/// The live log: engine lines as they arrive, newest at the bottom, with buttons to clear what is shown
/// or to open the daily log file and its folder for the full history.
/// </summary>
public partial class LogPage : UserControl
{
    private LogViewModel? _log;

    public LogPage()
    {
        InitializeComponent();

        // Rebinding the DataContext moves the subscription, so the page never listens to an old
        // log.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Explorer-launching action surface supplied by the shell.</summary>
    public IUiActions? Actions { get; set; }

    /// <summary>The data context changed: moves the subscription to the new log's lines.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_log != null)
        {
            // Unsubscribing first prevents duplicate handlers and keeps the old log from holding
            // this page alive.
            _log.Lines.CollectionChanged -= OnLinesChanged;
        }

        _log = (DataContext as MainViewModel)?.Log;
        if (_log != null)
        {
            _log.Lines.CollectionChanged += OnLinesChanged;
        }
    }

    /// <summary>Follows the newest lines while auto-scroll is on.</summary>
    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var vm = _log;
        // Only additions scroll. Clear or remove raises Reset or Remove and is ignored.
        if (vm is not { AutoScroll: true } || e.Action != NotifyCollectionChangedAction.Add)
        {
            return;
        }

        var view = Lines.Items;
        // Items can already be empty again by the time the handler runs, hence the check for
        // newest >= 0.
        var newest = view.Count - 1;
        if (newest >= 0)
        {
            Lines.ScrollIntoView(view[newest]);
        }
    }

    /// <summary>Empties the shown feed: the engine keeps writing the daily file.</summary>
    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Only the displayed lines are cleared.
        _log?.Clear();
    }

    /// <summary>Opens today's log file in the shell.</summary>
    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        Actions?.OpenLogFile();
    }

    /// <summary>
    /// Opens the daily log folder, so the whole history can be reached from the app.
    /// </summary>
    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        Actions?.OpenLogFolder();
    }
}
