// Stand-in for AvalonEdit's CompletionList and ICompletionData (ICSharpCode.AvalonEdit.CodeCompletion):
// the suggestions of a completion window, in a ListBox filtered by what has been typed.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>One suggestion.</summary>
public interface ICompletionData
{
    ImageSource? Image { get; }

    /// <summary>What the typed text is matched against.</summary>
    string Text { get; }

    /// <summary>What the list shows.</summary>
    object Content { get; }

    /// <summary>Shown beside the list while the item is selected; may be null.</summary>
    object Description { get; }

    double Priority { get; }

    /// <summary>Puts the suggestion in the document in place of completionSegment.</summary>
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

public class CompletionList : Decorator
{
    private readonly ObservableCollection<ICompletionData> _data = [];
    private readonly ListBox _listBox = new ItemsBox();
    private string? _filter;            // null: every item, in the order given
    private bool _dirty;                // the data changed since the list was last filled

    public CompletionList()
    {
        ScrollViewer.SetHorizontalScrollBarVisibility(_listBox, ScrollBarVisibility.Disabled);
        Child = _listBox;
        _data.CollectionChanged += (_, _) =>
        {
            if (_dirty) return;
            _dirty = true;
            Dispatcher.InvokeAsync(Refresh);        // once, after a run of changes
        };
    }

    /// <summary>Every suggestion; what is shown is filtered from these.</summary>
    public IList<ICompletionData> CompletionData => _data;

    public ListBox ListBox
    {
        get
        {
            if (_dirty) Refresh();
            return _listBox;
        }
    }

    internal ICompletionData? SelectedItem => ListBox.SelectedItem as ICompletionData;

    /// <summary>Shows only the items whose Text contains text (any case): those starting with it in
    /// the same case first, then starting with it, then the rest, each by Priority; selects the first.</summary>
    public void SelectItem(string text)
    {
        _filter = text;
        Refresh();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (_dirty) Refresh();
        return base.MeasureOverride(constraint);
    }

    private void Refresh()
    {
        _dirty = false;
        IEnumerable<ICompletionData> items = _data;
        if (_filter is { } f)
            items = _data.Where(d => d.Text.Contains(f, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(d => d.Text.StartsWith(f, StringComparison.Ordinal) ? 0 : d.Text.StartsWith(f, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                         .ThenByDescending(d => d.Priority);
        _listBox.ItemsSource = items.ToList();
        Select(0);
    }

    internal void Move(int delta) => Select(_listBox.SelectedIndex + delta);

    private void Select(int index)
    {
        int count = _listBox.Items.Count;
        _listBox.SelectedIndex = count == 0 ? -1 : Math.Clamp(index, 0, count - 1);
        if (_listBox.SelectedItem is { } item) _listBox.ScrollIntoView(item);
    }

    /// <summary>About how many rows fit in the list.</summary>
    internal int PageSize => Math.Max(1, (int)(_listBox.ActualHeight / 26));

    // Each row shows its item's Content (an element, so it's given back when the row goes).
    private sealed class ItemsBox : ListBox
    {
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is ListBoxItem row && item is ICompletionData data) row.Content = data.Content;
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ListBoxItem row) row.Content = null;
            base.ClearContainerForItemOverride(element, item);
        }
    }
}
