using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selvedex.Bot.Ui.Pages
{
    public partial class StatusPage : UserControl
    {
        /// <summary>
        /// Whether the feed is currently following the newest event. Sampled from the scroll
        /// position whenever the content height did not change.
        /// </summary>
        private bool _pinnedToBottom = true;

        public StatusPage()
        {
            InitializeComponent();
            // Hooked once in the constructor; the pinned flag starts true so the feed follows new
            // events until the operator scrolls up.
            FeedScroll.ScrollChanged += OnFeedScrolled;
        }

        /// <summary>The host's actions; the page does not know what window it is in.</summary>
        public IUiActions? Actions { get; set; }

        /// <summary>
        /// Follows the newest event while the operator is watching the tail, and stops the
        /// moment they scroll away from it.
        ///
        /// A change that leaves the content height alone records whether the view is at the
        /// end; a change of the content height scrolls to the end if the view was pinned there.
        /// </summary>
        private void OnFeedScrolled(object sender, ScrollChangedEventArgs e)
        {
            // An unchanged content height means the operator moved the view, so this is the moment
            // to sample whether they are at the tail.
            if (e.ExtentHeightChange == 0)
            {
                // Within 2 pixels of the end counts as the end, so rounding of the offset does not
                // unpin a view that is visually at the bottom.
                _pinnedToBottom = FeedScroll.VerticalOffset >= FeedScroll.ScrollableHeight - 2;
                return;
            }

            // New content arrived; follow it only if the view was at the tail, otherwise leave the
            // operator's position alone.
            if (_pinnedToBottom)
                FeedScroll.ScrollToEnd();
        }

        /// <summary>
        /// Opens the chart for the feed item that was clicked. The item's key is carried in
        /// the <c>Tag</c> of its border; an empty key does nothing.
        /// </summary>
        private void OnChartRequested(object sender, MouseButtonEventArgs e)
        {
            // Only a non-empty string Tag opens a chart; any other bound item does nothing.
            if (sender is FrameworkElement && sender is FrameworkElement { Tag: string { Length: > 0 } key })
                Actions?.OpenChartWindow(key);
        }
    }
}
