// Stand-in for AvalonEdit's TextEditor (ICSharpCode.AvalonEdit): the editor control, a TextArea
// showing a document, with its highlighting, read-only switch and caret.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    /// <summary>Never null: setting null gives an empty document.</summary>
    public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(
        nameof(Document), typeof(TextDocument), typeof(TextEditor),
        new PropertyMetadata(null, (d, e) => ((TextEditor)d).OnDocumentChanged((TextDocument?)e.OldValue, (TextDocument)e.NewValue),
                             (_, value) => value ?? new TextDocument()));

    public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
        nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor),
        new PropertyMetadata(null, (d, e) => ((TextEditor)d).TextArea.TextView.Highlighting = (IHighlightingDefinition?)e.NewValue));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(TextEditor),
        new PropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.ReadOnly = (bool)e.NewValue));

    private readonly Border _border = new();

    public TextEditor()
    {
        TextArea = new TextArea(new TextDocument());
        SetCurrentValue(DocumentProperty, TextArea.Document);
        foreach (var (target, source) in new[] { (Border.BackgroundProperty, BackgroundProperty), (Border.BorderBrushProperty, BorderBrushProperty),
                                                 (Border.BorderThicknessProperty, BorderThicknessProperty), (Border.PaddingProperty, PaddingProperty) })
            _border.SetBinding(target, new Binding { Path = new PropertyPath(source), Source = this });
        _border.Child = TextArea;
        OverridesDefaultStyle = true;                       // no theme template: the child is added here
        IsTabStop = false;                                  // Tab reaches the text area itself
        AddVisualChild(_border);
    }

    public TextArea TextArea { get; }

    public TextDocument Document
    {
        get => (TextDocument)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public int CaretOffset
    {
        get => TextArea.Caret;
        set => TextArea.SetCaret(value);
    }

    /// <summary>When the document's text changes.</summary>
    public event EventHandler? TextChanged;

    /// <summary>Scrolls the line (from 1) into view and puts the caret at its start.</summary>
    public void ScrollToLine(int line)
    {
        var target = Document.GetLineByNumber(Math.Clamp(line, 1, Document.LineCount));
        TextArea.SetCaret(target.Offset);
        TextArea.TextView.ScrollToLine(target.LineNumber);
    }

    private void OnDocumentChanged(TextDocument? old, TextDocument document)
    {
        if (old is not null) old.TextChanged -= OnTextChanged;
        // Document is never null here because the coerce callback swaps null for an empty
        // document, so no null check is needed; AvalonEdit's own editor accepts a null Document.
        document.TextChanged += OnTextChanged;
        if (TextArea.Document != document) TextArea.SetDocument(document);
    }

    private void OnTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);

    // Focus given to the editor goes to its text area, which takes the keys.
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.Focus();
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _border;

    protected override Size MeasureOverride(Size constraint) { _border.Measure(constraint); return _border.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _border.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }
}
