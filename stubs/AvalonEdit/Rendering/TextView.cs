// Stand-in for AvalonEdit's TextView (ICSharpCode.AvalonEdit.Rendering): draws the visible lines
// of the document (background renderers, selection, coloured text, caret) and scrolls them itself
// inside a ScrollViewer, laying out only the lines in view.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection, Text, Caret }

/// <summary>Draws behind (or over) the text at its layer, in the text view's coordinates.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>A place in the text: line from 1, column from 1.</summary>
public struct TextViewPosition(int line, int column)
{
    public int Line { get; set; } = line;
    public int Column { get; set; } = column;
}

/// <summary>A line in view. Without folding it shows one document line.</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine line, double top, double height) => (FirstDocumentLine, VisualTop, Height) = (line, top, height);

    public DocumentLine FirstDocumentLine { get; }
    public DocumentLine LastDocumentLine => FirstDocumentLine;
    public double VisualTop { get; }                // in document coordinates, before scrolling
    public double Height { get; }
}

public class TextView : FrameworkElement, IScrollInfo
{
    internal const int TabSize = 4;
    private static readonly Brush SelectionBrush = Frozen(Color.FromArgb(0x66, 0x33, 0x99, 0xFF));
    private static readonly Dictionary<Color, Brush> ColorBrushes = [];

    private readonly TextArea _area;
    private readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private ReadOnlyCollection<VisualLine> _lines = new([]);
    private Vector _offset;
    private Size _viewport;
    private int _pendingLine;                       // ScrollToLine asked for before the view had a size
    private Typeface? _typeface;                    // null: font metrics to measure again
    private double _fontSize, _pixelsPerDip = 1, _lineHeight = 16, _charWidth = 8;
    private string? _columnsOf, _claimsOf;          // the texts _maxColumns and _claims were worked out for
    private int _maxColumns;
    private IHighlightingDefinition? _claimsBy;
    private byte[] _claims = [];                    // per character: 1 + index of the rule colouring it, or 0
    private Point _hoverAt;
    private bool _hovering;

    internal TextView(TextArea area)
    {
        _area = area;
        ClipToBounds = true;
        Cursor = Cursors.IBeam;
        Loaded += (_, _) => ResetMetrics();                 // the font and DPI of the window it is now in
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += (_, _) => InvalidateVisual();
        BackgroundRenderers = renderers;
        _hoverTimer.Tick += (_, _) =>
        {
            _hoverTimer.Stop();
            _hovering = true;
            RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = MouseHoverEvent });
        };
    }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; }

    public ReadOnlyCollection<VisualLine> VisualLines => _lines;

    public bool VisualLinesValid { get; private set; }

    public event EventHandler? VisualLinesChanged;

    // Routed, so that handlers can set Handled.
    private static readonly RoutedEvent MouseHoverEvent = EventManager.RegisterRoutedEvent(
        nameof(MouseHover), RoutingStrategy.Direct, typeof(MouseEventHandler), typeof(TextView));
    private static readonly RoutedEvent MouseHoverStoppedEvent = EventManager.RegisterRoutedEvent(
        nameof(MouseHoverStopped), RoutingStrategy.Direct, typeof(MouseEventHandler), typeof(TextView));

    /// <summary>After the mouse has rested over the view for a moment.</summary>
    public event MouseEventHandler MouseHover
    {
        add => AddHandler(MouseHoverEvent, value);
        remove => RemoveHandler(MouseHoverEvent, value);
    }

    /// <summary>When the mouse moves on or leaves after a MouseHover.</summary>
    public event MouseEventHandler MouseHoverStopped
    {
        add => AddHandler(MouseHoverStoppedEvent, value);
        remove => RemoveHandler(MouseHoverStoppedEvent, value);
    }

    public Vector ScrollOffset => _offset;

    internal IHighlightingDefinition? Highlighting { get => field; set { field = value; InvalidateVisual(); } }

    internal double LineHeight { get { EnsureMetrics(); return _lineHeight; } }

    public void InvalidateLayer(KnownLayer layer) => InvalidateVisual();

    /// <summary>The document position under a point given in document coordinates
    /// (view position + ScrollOffset); null below the last line or above the first.</summary>
    public TextViewPosition? GetPositionFloor(Point visualPosition)
    {
        EnsureMetrics();
        int number = (int)Math.Floor(visualPosition.Y / _lineHeight) + 1;
        if (number < 1 || number > Doc.LineCount) return null;
        var line = Doc.GetLineByNumber(number);
        return new TextViewPosition(number, IndexAt(Doc.GetText(line), visualPosition.X / _charWidth, floor: true) + 1);
    }

    private TextDocument Doc => _area.Document;

    // ---- Columns: tabs go to the next multiple of TabSize; every other character takes one cell.

    internal static int Column(string line, int index)
    {
        int col = 0;
        for (int i = 0; i < index && i < line.Length; i++) col = Next(line[i], col);
        return col;
    }

    /// <summary>The index in line at a visual column: the nearest character boundary, or with
    /// floor the character the column falls in.</summary>
    internal static int IndexAt(string line, double column, bool floor)
    {
        int col = 0;
        for (int i = 0; i < line.Length; i++)
        {
            int next = Next(line[i], col);
            if (column < (floor ? next : (col + next) / 2.0)) return i;
            col = next;
        }
        return line.Length;
    }

    private static int Next(char c, int col) => c == '\t' ? (col / TabSize + 1) * TabSize : col + 1;

    /// <summary>The document offset nearest a point in the view's coordinates.</summary>
    internal int OffsetAt(Point p)
    {
        EnsureMetrics();
        int number = Math.Clamp((int)Math.Floor((p.Y + _offset.Y) / _lineHeight) + 1, 1, Doc.LineCount);
        var line = Doc.GetLineByNumber(number);
        return line.Offset + IndexAt(Doc.GetText(line), (p.X + _offset.X) / _charWidth, floor: false);
    }

    /// <summary>Top left of the character at offset, in the view's coordinates.</summary>
    internal Point PointAt(int offset)
    {
        EnsureMetrics();
        var line = Doc.GetLineByOffset(offset);
        double x = Column(Doc.GetText(line), offset - line.Offset) * _charWidth;
        return new Point(x - _offset.X, (line.LineNumber - 1) * _lineHeight - _offset.Y);
    }

    // ---- Font metrics (the Mono font inherited from the editor), measured once per font.

    private void EnsureMetrics()
    {
        if (_typeface is not null) return;
        _typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _fontSize = TextElement.GetFontSize(this);
        _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var probe = Format("xxxxxxxxxx");
        _charWidth = Math.Max(1, probe.WidthIncludingTrailingWhitespace / 10);
        _lineHeight = Math.Max(1, Math.Ceiling(probe.Height));
    }

    private FormattedText Format(string text) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        _typeface!, _fontSize, TextElement.GetForeground(this) ?? Brushes.Black, _pixelsPerDip);

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty) ResetMetrics();
        else if (e.Property == TextElement.ForegroundProperty) InvalidateVisual();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => ResetMetrics();

    private void ResetMetrics() { _typeface = null; Redraw(); }

    /// <summary>The visible lines must be laid out again (text, scroll or font changed).</summary>
    internal void Redraw()
    {
        VisualLinesValid = false;
        InvalidateMeasure();
        InvalidateVisual();
    }

    // ---- Layout: the view is as big as it is given; the lines in view become VisualLines.

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = new Size(double.IsInfinity(availableSize.Width) ? ExtentWidth : availableSize.Width,
                            double.IsInfinity(availableSize.Height) ? ExtentHeight : availableSize.Height);
        SetViewport(size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize) { if (finalSize != _viewport) SetViewport(finalSize); return finalSize; }

    private void SetViewport(Size size)
    {
        EnsureMetrics();
        _viewport = size;
        _offset = Clamp(_pendingLine > 0 && size.Height > 0 ? LineInView(_pendingLine) : _offset);
        var lines = new List<VisualLine>();
        int first = (int)(_offset.Y / _lineHeight) + 1;
        int last = Math.Min(Doc.LineCount, (int)((_offset.Y + size.Height) / _lineHeight) + 1);
        for (int n = first; n <= last; n++) lines.Add(new VisualLine(Doc.GetLineByNumber(n), (n - 1) * _lineHeight, _lineHeight));
        _lines = lines.AsReadOnly();
        VisualLinesValid = true;
        ScrollOwner?.InvalidateScrollInfo();
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Scrolling (IScrollInfo), in pixels.

    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public ScrollViewer? ScrollOwner { get; set; }
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;
    public double ExtentHeight => Doc.LineCount * LineHeight;

    /// <summary>The widest line, plus room for the caret after it.</summary>
    public double ExtentWidth
    {
        get
        {
            EnsureMetrics();
            var text = Doc.Text;
            if (!ReferenceEquals(text, _columnsOf))
            {
                int max = 0, col = 0;
                foreach (char c in text)
                {
                    if (c == '\n') col = 0;
                    else if (c != '\r') max = Math.Max(max, col = Next(c, col));
                }
                (_columnsOf, _maxColumns) = (text, max);
            }
            return (_maxColumns + 1) * _charWidth;
        }
    }

    public void LineUp() => ScrollBy(0, -LineHeight);
    public void LineDown() => ScrollBy(0, LineHeight);
    public void LineLeft() => ScrollBy(-4 * _charWidth, 0);
    public void LineRight() => ScrollBy(4 * _charWidth, 0);
    public void PageUp() => ScrollBy(0, -_viewport.Height);
    public void PageDown() => ScrollBy(0, _viewport.Height);
    public void PageLeft() => ScrollBy(-_viewport.Width, 0);
    public void PageRight() => ScrollBy(_viewport.Width, 0);
    public void MouseWheelUp() => ScrollBy(0, -SystemParameters.WheelScrollLines * LineHeight);
    public void MouseWheelDown() => ScrollBy(0, SystemParameters.WheelScrollLines * LineHeight);
    public void MouseWheelLeft() => ScrollBy(-4 * _charWidth, 0);
    public void MouseWheelRight() => ScrollBy(4 * _charWidth, 0);
    public void SetHorizontalOffset(double offset) => ScrollTo(new Vector(offset, _offset.Y));
    public void SetVerticalOffset(double offset) => ScrollTo(new Vector(_offset.X, offset));
    public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;

    private void ScrollBy(double dx, double dy) => ScrollTo(_offset + new Vector(dx, dy));

    internal void ScrollTo(Vector offset)
    {
        offset = Clamp(offset);
        if (offset == _offset) return;
        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        Redraw();
    }

    private Vector Clamp(Vector v) => new(Math.Max(0, Math.Min(v.X, ExtentWidth - _viewport.Width)),
                                          Math.Max(0, Math.Min(v.Y, ExtentHeight - _viewport.Height)));

    /// <summary>Scrolls the least needed for the character at offset to be in view.</summary>
    internal void ScrollIntoView(int offset)
    {
        if (_viewport.Height <= 0) return;                    // not laid out yet
        var p = PointAt(offset) + _offset;                    // in document coordinates
        double x = Math.Min(_offset.X, p.X), y = Math.Min(_offset.Y, p.Y);
        x = Math.Max(x, p.X + _charWidth - _viewport.Width);
        y = Math.Max(y, p.Y + _lineHeight - _viewport.Height);
        ScrollTo(new Vector(x, y));
    }

    /// <summary>Brings the line (from 1) into view, centred if it was out of view, scrolled fully left.</summary>
    internal void ScrollToLine(int line)
    {
        _pendingLine = line;
        if (_viewport.Height > 0) ScrollTo(LineInView(line));
        else InvalidateMeasure();
    }

    private Vector LineInView(int line)
    {
        _pendingLine = 0;
        double y = (line - 1) * _lineHeight;
        bool visible = y >= _offset.Y && y + _lineHeight <= _offset.Y + _viewport.Height;
        return new Vector(0, visible ? _offset.Y : y - (_viewport.Height - _lineHeight) / 2);
    }

    // ---- Drawing

    protected override void OnRender(DrawingContext dc)
    {
        EnsureMetrics();
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));   // hit-testable everywhere
        DrawLayer(dc, KnownLayer.Background);

        int selStart = _area.SelectionStart, selEnd = _area.SelectionEnd;
        foreach (var vl in _lines)
        {
            var line = vl.FirstDocumentLine;
            int from = Math.Max(selStart, line.Offset), to = Math.Min(selEnd, line.EndOffset);
            bool lineBreak = selStart <= line.EndOffset && selEnd > line.EndOffset;   // selection goes on past this line
            if (from >= to && !lineBreak) continue;
            var text = Doc.GetText(line);
            double x0 = Column(text, from - line.Offset) * _charWidth, x1 = Column(text, to - line.Offset) * _charWidth;
            if (lineBreak) x1 += _charWidth / 2;
            dc.DrawRectangle(SelectionBrush, null, new Rect(x0 - _offset.X, vl.VisualTop - _offset.Y, x1 - x0, vl.Height));
        }
        DrawLayer(dc, KnownLayer.Selection);

        var claims = Claims();
        foreach (var vl in _lines) DrawLine(dc, vl, claims);
        DrawLayer(dc, KnownLayer.Text);

        if (_area.IsKeyboardFocused)
        {
            var p = PointAt(_area.Caret);
            dc.DrawRectangle(TextElement.GetForeground(this), null, new Rect(Math.Round(p.X), p.Y, 2, _lineHeight));
        }
        DrawLayer(dc, KnownLayer.Caret);
    }

    private void DrawLayer(DrawingContext dc, KnownLayer layer)
    {
        foreach (var renderer in BackgroundRenderers.Where(r => r.Layer == layer).ToList()) renderer.Draw(this, dc);
    }

    /// <summary>Draws the columns of a line that are in view, coloured by the highlighting.</summary>
    private void DrawLine(DrawingContext dc, VisualLine vl, byte[]? claims)
    {
        var line = vl.FirstDocumentLine;
        var text = Doc.GetText(line);
        var cols = new int[text.Length + 1];                  // visual column where each character starts
        var shown = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            cols[i] = shown.Length;
            if (text[i] == '\t') shown.Append(' ', Next('\t', shown.Length) - shown.Length);
            else shown.Append(text[i]);
        }
        cols[text.Length] = shown.Length;

        int firstCol = (int)(_offset.X / _charWidth);
        int count = Math.Min(shown.Length - firstCol, (int)(RenderSize.Width / _charWidth) + 2);
        if (count <= 0) return;
        var ft = Format(shown.ToString(firstCol, count));
        var rules = Highlighting?.MainRuleSet.Rules;
        for (int i = 0, j; claims is not null && rules is not null && i < text.Length; i = j)
        {
            int rule = claims[line.Offset + i];
            for (j = i + 1; j < text.Length && claims[line.Offset + j] == rule; j++) { }
            int a = Math.Max(0, cols[i] - firstCol), b = Math.Min(count, cols[j] - firstCol);
            if (rule == 0 || a >= b) continue;
            var color = rules[rule - 1].Color;
            if (color.Foreground is { } c) ft.SetForegroundBrush(BrushFor(c), a, b - a);
            if (color.Bold) ft.SetFontWeight(FontWeights.Bold, a, b - a);
            if (color.Italic) ft.SetFontStyle(FontStyles.Italic, a, b - a);
        }
        dc.DrawText(ft, new Point(firstCol * _charWidth - _offset.X, vl.VisualTop - _offset.Y));
    }

    /// <summary>Which rule colours each character: from each position the earliest match of any rule
    /// wins (the first rule on a tie) and the scan goes on after it. Worked out once per text and highlighting.</summary>
    private byte[]? Claims()
    {
        var definition = Highlighting;
        if (definition is null) return null;
        var text = Doc.Text;
        if (ReferenceEquals(text, _claimsOf) && definition == _claimsBy) return _claims;
        var claims = new byte[text.Length];
        var rules = definition.MainRuleSet.Rules;
        var next = rules.Take(255).Select(rule => rule.Regex.Match(text)).ToArray();   // each rule's next match
        for (int at = 0; at <= text.Length;)
        {
            int best = -1;
            for (int r = 0; r < next.Length; r++)
            {
                if (next[r].Success && next[r].Index < at) next[r] = rules[r].Regex.Match(text, at);
                if (next[r].Success && (best < 0 || next[r].Index < next[best].Index)) best = r;
            }
            if (best < 0) break;
            var m = next[best];
            for (int i = m.Index; i < m.Index + m.Length; i++) claims[i] = (byte)(best + 1);
            at = m.Index + Math.Max(m.Length, 1);
        }
        (_claimsOf, _claimsBy, _claims) = (text, definition, claims);
        return claims;
    }

    private static Brush BrushFor(Color color) =>
        ColorBrushes.TryGetValue(color, out var brush) ? brush : ColorBrushes[color] = Frozen(color);

    private static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    // ---- Hover: MouseHover once the mouse rests, MouseHoverStopped when it moves on or leaves.

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (_hovering && (p - _hoverAt).Length < 4) return;
        StopHover(e);
        _hoverAt = p;
        _hoverTimer.Start();
    }

    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); StopHover(e); }

    private void StopHover(MouseEventArgs e)
    {
        _hoverTimer.Stop();
        if (!_hovering) return;
        _hovering = false;
        RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, e.Timestamp) { RoutedEvent = MouseHoverStoppedEvent });
    }
}
