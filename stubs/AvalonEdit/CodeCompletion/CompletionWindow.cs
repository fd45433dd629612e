// Stand-in for AvalonEdit's CompletionWindow (ICSharpCode.AvalonEdit.CodeCompletion): a small
// borderless window under the caret listing suggestions for the word being typed, driven by the
// editor's keys while the editor keeps the focus.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public class CompletionWindow : Window
{
    private readonly TextArea _area;
    private readonly TextDocument _document;
    private readonly ToolTip _description = new() { Placement = PlacementMode.Right };
    private bool _closing;

    public CompletionWindow(TextArea textArea)
    {
        _area = textArea;
        _document = textArea.Document;
        StartOffset = EndOffset = textArea.Caret;
        if (GetWindow(textArea) is { IsVisible: true } owner) Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        Width = 300;
        SizeToContent = SizeToContent.Height;
        Content = CompletionList;
        _description.PlacementTarget = CompletionList;
        var list = CompletionList.ListBox;
        list.SelectionChanged += (_, _) => ShowDescription();
        list.MouseDoubleClick += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) is not null) Complete(e);
        };
        // A click in the list activates this window: the keys go back to the editor afterwards.
        PreviewMouseLeftButtonUp += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            Owner?.Activate();
            _area.Focus();
        });
        SizeChanged += (_, _) => Place();
    }

    public CompletionList CompletionList { get; } = new();

    /// <summary>Where the text being completed starts.</summary>
    public int StartOffset { get; set; }

    /// <summary>Where it ends; grows as the user types at its end.</summary>
    public int EndOffset { get; set; }

    /// <summary>Close when the caret goes back to StartOffset (e.g. the typed word is deleted).</summary>
    public bool CloseWhenCaretAtBeginning { get; set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _area.PreviewKeyDown += OnKey;
        _area.CaretChanged += OnCaretChanged;
        _area.LostKeyboardFocus += OnLostFocus;
        _document.Changed += OnDocumentChanged;
        Place();
    }

    protected override void OnContentRendered(EventArgs e) { base.OnContentRendered(e); ShowDescription(); }
    protected override void OnClosing(CancelEventArgs e) { base.OnClosing(e); _closing = !e.Cancel; }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _closing = true;
        _area.PreviewKeyDown -= OnKey;
        _area.CaretChanged -= OnCaretChanged;
        _area.LostKeyboardFocus -= OnLostFocus;
        _document.Changed -= OnDocumentChanged;
        _description.IsOpen = false;
        _description.Content = null;                      // the items' elements may be shown again elsewhere
        CompletionList.ListBox.ItemsSource = null;
    }

    private void Dismiss() { if (!_closing) Close(); }

    // Under the start of the completed text, or above its line if there's no room below.
    private void Place()
    {
        var view = _area.TextView;
        if (PresentationSource.FromVisual(view)?.CompositionTarget is not { } target) return;
        var top = view.PointAt(Math.Clamp(StartOffset, 0, _document.Text.Length));
        Point OnScreen(Point p) => target.TransformFromDevice.Transform(view.PointToScreen(p));
        var below = OnScreen(new Point(top.X, top.Y + view.LineHeight));
        Left = below.X;
        Top = below.Y + ActualHeight > SystemParameters.WorkArea.Bottom ? OnScreen(top).Y - ActualHeight : below.Y;
    }

    /// <summary>
    /// Home and End are not handled here and go to the editor, unlike AvalonEdit, whose list uses
    /// them to select the first and the last item.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        var list = CompletionList;
        switch (e.Key)
        {
            case Key.Up: list.Move(-1); break;
            case Key.Down: list.Move(1); break;
            case Key.PageUp: list.Move(-list.PageSize); break;
            case Key.PageDown: list.Move(list.PageSize); break;
            case Key.Enter or Key.Tab when list.SelectedItem is not null: Complete(e); break;
            case Key.Escape: Dismiss(); break;
            default: return;
        }
        e.Handled = true;
    }

    private void Complete(EventArgs e)
    {
        if (CompletionList.SelectedItem is not { } item) return;
        int start = Math.Clamp(StartOffset, 0, _document.Text.Length), end = Math.Clamp(EndOffset, start, _document.Text.Length);
        item.Complete(_area, new TextSegment(start, end - start), e);
        Dismiss();
    }

    // Typing at the end (or inside) moves EndOffset; an edit before the start moves both.
    private void OnDocumentChanged(int offset, int removed, int inserted)
    {
        int delta = inserted - removed;
        if (offset < StartOffset && offset + removed <= StartOffset) (StartOffset, EndOffset) = (StartOffset + delta, EndOffset + delta);
        else if (offset >= StartOffset && offset + removed <= EndOffset) EndOffset += delta;
    }

    private void OnCaretChanged(object? sender, EventArgs e)
    {
        int caret = _area.Caret;
        if (caret < StartOffset || caret > EndOffset || (CloseWhenCaretAtBeginning && caret == StartOffset)) Dismiss();
        else CompletionList.SelectItem(_document.GetText(StartOffset, caret - StartOffset));
    }

    // Closes when the editor loses the keys to anything but this window.
    private void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        if (!IsActive && !_area.IsKeyboardFocusWithin) Dismiss();
    }, DispatcherPriority.Background);

    private void ShowDescription()
    {
        var description = CompletionList.SelectedItem?.Description;
        _description.Content = description;
        _description.IsOpen = description is not null && IsVisible;
    }
}
