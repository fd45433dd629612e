// Stand-in for AvalonEdit's TextArea (ICSharpCode.AvalonEdit.Editing): the editing surface,
// with the left margins beside a scrolled TextView, the caret and selection, and the keys and
// mouse gestures that edit the document.
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>Something shown left of the text that follows its lines, like a change bar.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    public TextView? TextView { get; private set; }

    internal void SetTextView(TextView? view)
    {
        if (view == TextView) return;
        var old = TextView;
        TextView = view;
        OnTextViewChanged(old, view);
    }

    protected virtual void OnTextViewChanged(TextView? oldTextView, TextView? newTextView) => InvalidateVisual();
}

public class TextArea : Control
{
    private readonly DockPanel _root = new();
    private readonly StackPanel _margins = new() { Orientation = Orientation.Horizontal };
    private int _anchor = -1;           // the other end of the selection; -1 without one
    private int _desiredColumn = -1;    // the column Up/Down keep to across shorter lines
    private bool _dragging;

    internal TextArea(TextDocument document)
    {
        Document = document;
        document.Changed += OnDocumentChanged;
        TextView = new TextView(this);
        Focusable = true;
        FocusVisualStyle = null;
        DockPanel.SetDock(_margins, Dock.Left);
        _root.Children.Add(_margins);
        _root.Children.Add(new ScrollViewer
        {
            Content = TextView, CanContentScroll = true, Focusable = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        OverridesDefaultStyle = true;                       // no theme template: the child is added here
        AddVisualChild(_root);
        LeftMargins.CollectionChanged += (_, _) => SyncMargins();
    }

    public TextDocument Document { get; private set; }

    public TextView TextView { get; }

    /// <summary>Shown left of the text, first leftmost; an AbstractMargin gets this TextView.</summary>
    public ObservableCollection<UIElement> LeftMargins { get; } = [];

    /// <summary>Before typed text goes in; handling it keeps the text out.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>After typed text went in.</summary>
    public event TextCompositionEventHandler? TextEntered;

    internal bool ReadOnly { get; set; }

    internal int Caret { get; private set; }
    internal int SelectionStart => _anchor < 0 ? Caret : Math.Min(_anchor, Caret);
    internal int SelectionEnd => _anchor < 0 ? Caret : Math.Max(_anchor, Caret);

    /// <summary>When the caret is put somewhere (by keys, mouse or code); not when an edit just carries it along.</summary>
    internal event EventHandler? CaretChanged;

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    private void SyncMargins()
    {
        foreach (var gone in _margins.Children.OfType<AbstractMargin>().Where(m => !LeftMargins.Contains(m)).ToList())
            gone.SetTextView(null);
        _margins.Children.Clear();
        foreach (var margin in LeftMargins)
        {
            _margins.Children.Add(margin);
            (margin as AbstractMargin)?.SetTextView(TextView);
        }
    }

    internal void SetDocument(TextDocument document)
    {
        Document.Changed -= OnDocumentChanged;
        Document = document;
        document.Changed += OnDocumentChanged;
        TextView.ScrollTo(default);
        TextView.Redraw();
        SetCaret(0);
    }

    // An edit carries the caret and the selection's anchor along with the text around them.
    private void OnDocumentChanged(int offset, int removed, int inserted)
    {
        int Carry(int p) => p < offset ? p : p >= offset + removed ? p + inserted - removed : Math.Min(p, offset + inserted);
        Caret = Carry(Caret);
        if (_anchor >= 0) _anchor = Carry(_anchor);
        TextView.Redraw();
    }

    internal void SetCaret(int offset, bool extendSelection = false)
    {
        if (!extendSelection) _anchor = -1;
        else if (_anchor < 0) _anchor = Caret;
        Caret = Math.Clamp(offset, 0, Document.Text.Length);
        _desiredColumn = -1;
        TextView.InvalidateVisual();
        CaretChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MoveTo(int offset, bool extendSelection) { SetCaret(offset, extendSelection); TextView.ScrollIntoView(Caret); }

    // One character on, taking \r\n as one.
    private int Step(int offset, int direction)
    {
        var t = Document.Text;
        int q = Math.Clamp(offset + direction, 0, t.Length);
        if (q > 0 && q < t.Length && t[q - 1] == '\r' && t[q] == '\n') q += direction;
        return Math.Clamp(q, 0, t.Length);
    }

    // To the same column on another line (from 1).
    private void MoveToLine(int number, bool extendSelection)
    {
        var doc = Document;
        var current = doc.GetLineByOffset(Caret);
        int column = _desiredColumn >= 0 ? _desiredColumn : TextView.Column(doc.GetText(current), Caret - current.Offset);
        var target = doc.GetLineByNumber(Math.Clamp(number, 1, doc.LineCount));
        MoveTo(target.Offset + TextView.IndexAt(doc.GetText(target), column, floor: false), extendSelection);
        _desiredColumn = column;
    }

    /// <summary>Puts text in place of the selection, the caret after it.</summary>
    private void Insert(string text)
    {
        int start = SelectionStart;
        Document.Replace(start, SelectionEnd - start, text);
        MoveTo(start + text.Length, false);
    }

    private void Remove(int from, int to) { Document.Replace(from, to - from, ""); MoveTo(from, false); }

    // The line break to add: this line's, else the one before it, else the system's.
    private string NewLine(DocumentLine line)
    {
        var t = Document.Text;
        if (line.EndOffset < t.Length) return t[line.EndOffset] == '\r' ? "\r\n" : "\n";
        if (line.Offset > 0) return line.Offset > 1 && t[line.Offset - 2] == '\r' ? "\r\n" : "\n";
        return Environment.NewLine;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control), shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool selection = SelectionStart != SelectionEnd, edit = !ReadOnly;
        var doc = Document;
        var line = doc.GetLineByOffset(Caret);
        int page = Math.Max(1, (int)(TextView.ViewportHeight / TextView.LineHeight) - 1);
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Left: MoveTo(selection && !shift ? SelectionStart : Step(Caret, -1), shift); break;
            case Key.Right: MoveTo(selection && !shift ? SelectionEnd : Step(Caret, 1), shift); break;
            case Key.Up: MoveToLine(line.LineNumber - 1, shift); break;
            case Key.Down: MoveToLine(line.LineNumber + 1, shift); break;
            case Key.PageUp: MoveToLine(line.LineNumber - page, shift); break;
            case Key.PageDown: MoveToLine(line.LineNumber + page, shift); break;
            case Key.Home: MoveTo(ctrl ? 0 : line.Offset, shift); break;
            case Key.End: MoveTo(ctrl ? doc.Text.Length : line.EndOffset, shift); break;
            case Key.Enter when edit:
                var text = doc.GetText(line);
                int indent = 0;
                while (indent < text.Length && indent < Caret - line.Offset && text[indent] is ' ' or '\t') indent++;
                Insert(NewLine(line) + text[..indent]);
                break;
            // Tab here always inserts TabSize spaces and never indents a selected block.
            // AvalonEdit inserts its indentation string, a tab character by default, and indents
            // every line of a selection that spans lines.
            case Key.Tab when edit && !ctrl: Insert(new string(' ', TextView.TabSize)); break;
            case Key.Back when edit:
                if (selection) Insert("");
                else if (Caret > 0) Remove(Step(Caret, -1), Caret);
                break;
            case Key.Delete when edit:
                if (selection) Insert("");
                else if (Caret < doc.Text.Length) Remove(Caret, Step(Caret, 1));
                break;
            case Key.A when ctrl:
                SetCaret(0);
                SetCaret(doc.Text.Length, extendSelection: true);
                break;
            // With nothing selected Copy returns false, so Ctrl+C and Ctrl+X do nothing in this
            // stub. AvalonEdit by default copies or cuts the whole caret line in that case.
            case Key.C when ctrl: Copy(); break;
            case Key.X when ctrl: if (Copy() && edit) Insert(""); break;
            case Key.V when ctrl && edit:
                string? pasted = null;
                try { if (Clipboard.ContainsText()) pasted = Clipboard.GetText(); }
                catch (ExternalException) { }                  // the clipboard is busy
                if (pasted is not null) Insert(pasted);
                break;
            // Only the single newest edit is taken back. There is no redo: Ctrl+Y falls to the
            // default case. AvalonEdit redoes undone edits with Ctrl+Y.
            case Key.Z when ctrl && edit:
                int at = doc.Undo();
                if (at >= 0) MoveTo(at, false);
                break;
            default: e.Handled = false; break;
        }
    }

    private bool Copy()
    {
        if (SelectionStart == SelectionEnd) return false;
        try { Clipboard.SetText(Document.GetText(SelectionStart, SelectionEnd - SelectionStart)); return true; }
        catch (ExternalException) { return false; }
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || ReadOnly || e.Text.Length == 0 || char.IsControl(e.Text[0])) return;   // Enter, Tab, Ctrl+… come as keys
        TextEntering?.Invoke(this, e);
        if (e.Handled) return;
        Insert(e.Text);
        e.Handled = true;
        TextEntered?.Invoke(this, e);
    }

    /// <summary>
    /// A click here only places the caret or extends the selection with Shift. AvalonEdit also
    /// selects the word under the pointer on a double click.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.Handled) return;
        Focus();
        var p = e.GetPosition(TextView);
        if (!new Rect(TextView.RenderSize).Contains(p)) return;
        MoveTo(TextView.OffsetAt(p), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        _dragging = CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) MoveTo(TextView.OffsetAt(e.GetPosition(TextView)), true);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); if (_dragging) ReleaseMouseCapture(); }
    protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); _dragging = false; }

    // The caret shows only while the area has the keys.
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); TextView.InvalidateVisual(); }
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); TextView.InvalidateVisual(); }
}
