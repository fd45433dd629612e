/*
 * Shows the monitor's agents and feed, and keeps the feed list scrolled to its newest entry while
 * the user stays near the bottom.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Boo.Workspace;

public partial class AgentsView : UserControl
{
    public AgentsView(AgentMonitor monitor)
    {
        InitializeComponent();
        DataContext = monitor;
        monitor.Feed.CollectionChanged += OnFeedChanged;
    }

    void OnFeedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || FeedList.Items.Count == 0) return;

        var scroll = FindScroll(FeedList);
        // Follows new entries only within 40 pixels of the end, or when no ScrollViewer is found;
        // Background priority defers the scroll until the list has laid out the added item.
        if (scroll is null || scroll.VerticalOffset >= scroll.ScrollableHeight - 40)
            Dispatcher.BeginInvoke(() => FeedList.ScrollIntoView(FeedList.Items[^1]),
                System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// A depth-first search that returns the first ScrollViewer in the visual tree, including the
    /// element itself.
    /// </summary>
    static ScrollViewer? FindScroll(DependencyObject d)
    {
        if (d is ScrollViewer found) return found;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(d, i)) is { } child) return child;
        return null;
    }
}
