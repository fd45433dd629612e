using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace Boo.Workspace;

/// <summary>Marcas de diff *en vivo* sobre el documento: verde/coral sutiles en el
/// fondo de cada línea añadida o con texto borrado respecto a una línea base, más un
/// endentado de 6px en el margen izquierdo y una cuña
/// breve junto a las líneas con algo borrado. El coloreado es por línea (DiffPlex
/// InlineDiffBuilder); las líneas borradas completas van en bloque al hover.</summary>
public sealed class ChangeMarks
{
    private const int MaxChars = 400_000;   // más grande: se desactiva (coste de diff O(N·M))

    private readonly TextEditor _editor;
    private readonly Renderer _renderer;
    private readonly Margin _margin;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly ToolTip _tip = new() { Placement = PlacementMode.Mouse };
    private string? _baseline;
    private HashSet<int> _added = [];                     // nº de línea en el documento actual
    private Dictionary<int, string> _removed = [];        // línea tras la que hay borrado → texto

    public ChangeMarks(TextEditor editor)
    {
        _editor = editor;
        _renderer = new Renderer(this);
        _margin = new Margin(this);
        editor.TextArea.TextView.BackgroundRenderers.Add(_renderer);
        _margin.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        editor.TextArea.LeftMargins.Add(_margin);
        // Stopping in Tick makes the timer fire once per burst of edits.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Recompute(); };
        editor.TextChanged += (_, _) =>
        {
            if (_baseline is null) return;          // sin línea base no hay marcas
            // Stop then Start restarts the interval, so Recompute runs 350 ms after the last edit.
            _debounce.Stop(); _debounce.Start();
        };
        editor.TextArea.TextView.MouseHover += OnHover;
        editor.TextArea.TextView.MouseHoverStopped += (_, _) => _tip.IsOpen = false;
    }

    /// <summary>Fija la línea base respecto a la que se compara (p. ej. el HEAD del fichero);
    /// pasar null la borra. Recalcula al instante.</summary>
    public void SetBaseline(string? baseline)
    {
        _baseline = baseline;
        Recompute();
    }

    private void Recompute()
    {
        // Fresh collections on every pass, so a null baseline, a missing document or an oversized
        // text leaves no marks. The invalidations below then wipe the old drawing.
        _added = [];
        _removed = [];
        string? text = _editor.Document?.Text;
        // If either side is over MaxChars the diff is skipped entirely, not truncated.
        if (_baseline is not null && text is not null && text.Length <= MaxChars && _baseline.Length <= MaxChars)
        {
            var model = InlineDiffBuilder.Diff(_baseline, text, false, false);
            int n = 0;                                          // línea actual en el documento nuevo
            var pending = new List<string>();                   // borrados acumulados antes de la próxima
            void Flush(int beforeLine)
            {
                if (pending.Count == 0) return;
                _removed[beforeLine] = string.Join("\n", pending);
                pending.Clear();
            }
            foreach (var piece in model.Lines)
            {
                switch (piece.Type)
                {
                    case ChangeType.Deleted:
                        pending.Add(piece.Text ?? "");
                        break;
                    case ChangeType.Inserted:
                        n++;
                        _added.Add(n);
                        // Pending deletions are keyed to the line that follows them, after n is
                        // advanced. Baseline "a\nb\nc" against "a\nc" gives _removed[2] = "b", a
                        // wedge on top of "c".
                        Flush(n);
                        break;
                    default:                                    // sin cambios y movimientos: sin marca
                        n++;
                        Flush(n);
                        break;
                }
            }
            // Deletions after the last kept line are keyed one past the line count. Renderer and
            // Margin look for that key only on the last visual line and draw the wedge under it.
            Flush(n + 1);                                       // borrado al final: cuña con el comodín n+1
        }
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        _margin.InvalidateVisual();
    }

    private void OnHover(object sender, MouseEventArgs e)
    {
        if (_removed.Count == 0) return;
        var view = _editor.TextArea.TextView;
        var p = view.GetPositionFloor(e.GetPosition(view) + view.ScrollOffset);
        if (p is not { Line: var line }) return;
        // The wedge sits on the border between line-1 and line, so hovering either neighbour opens
        // the tooltip. A missing key leaves del null, but the && means line+1 is tried before
        // giving up.
        if (!_removed.TryGetValue(line, out var del) && !_removed.TryGetValue(line + 1, out del)) return;
        var lines = del.Split('\n');
        // Long deletions are trimmed: 25 deleted lines show 20 plus "… y 5 líneas más".
        const int Cap = 20;
        var body = lines.Length > Cap
            ? string.Join("\n", lines.Take(Cap)) + $"\n… y {lines.Length - Cap} líneas más"
            : del;
        var tb = new TextBlock { Text = body, FontSize = 12.5 };
        tb.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
        tb.SetResourceReference(TextBlock.ForegroundProperty, "DiffDelText");
        var head = new TextBlock { Text = lines.Length == 1 ? "Línea borrada" : $"{lines.Length} líneas borradas", FontWeight = FontWeights.Bold, FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        head.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        _tip.Content = new StackPanel { Children = { head, tb } };
        _tip.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// The fallback colour is used when the key is missing or isn't a Brush.
    /// </summary>
    private static Brush Res(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    /// <summary>Fondo de línea: verde suave en líneas añadidas (surgical, sin cuadrados —
    /// el diff renderer no usa border-radius) y borde-top coral al arrancar una línea
    /// borrada; mismo criterio para la última línea (el borrado pudo ser al final).</summary>
    private sealed class Renderer(ChangeMarks owner) : IBackgroundRenderer
    {
        public KnownLayer Layer => KnownLayer.Background;

        public void Draw(TextView textView, DrawingContext dc)
        {
            if (owner._added.Count == 0 && owner._removed.Count == 0) return;
            var add = Res("DiffAddBg", Color.FromArgb(48, 79, 227, 161));
            var del = Res("Err", Color.FromRgb(255, 107, 107));
            // Width covers both the visible area and the full text extent, plus the horizontal
            // scroll, so the band reaches the right edge when scrolled.
            double width = Math.Max(textView.ActualWidth, textView.ExtentWidth) + textView.ScrollOffset.X;
            foreach (var vl in textView.VisualLines)
            {
                // Only the first document line of a visual line is checked, so marks inside a
                // folded section are not drawn.
                int n = vl.FirstDocumentLine.LineNumber;
                // VisualTop is in document coordinates; subtracting the vertical scroll places the
                // rectangle in view coordinates.
                double y = vl.VisualTop - textView.ScrollOffset.Y;
                if (owner._added.Contains(n))
                    dc.DrawRectangle(add, null, new System.Windows.Rect(0, y, width, vl.Height));
                if (owner._removed.ContainsKey(n))
                    dc.DrawRectangle(del, null, new System.Windows.Rect(0, y - 1, width, 2));
                // Borrado al final del documento: cuña bajo la última línea.
                if (vl.LastDocumentLine.NextLine is null && owner._removed.ContainsKey(n + 1))
                    dc.DrawRectangle(del, null, new System.Windows.Rect(0, y + vl.Height - 1, width, 2));
            }
        }
    }

    /// <summary>Margen izquierdo, 6px (no la franja
    /// pegada a la izquierda): franja de 3px vertical y verde en cada línea añadida, cuña
    /// roja breve en el borde superior de cada línea precedida de texto borrado.</summary>
    private sealed class Margin : AbstractMargin
    {
        private readonly ChangeMarks _owner;

        public Margin(ChangeMarks owner) => _owner = owner;

        /// <summary>
        /// Fixed 6px width; the zero height lets the margin stretch to the editor's height.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) =>
            new(6, 0);

        protected override void OnRender(DrawingContext dc)
        {
            var view = TextView;
            // Visual lines can be stale during layout. Skip rendering until they are valid;
            // VisualLinesChanged will trigger a redraw.
            if (view is null || !view.VisualLinesValid) return;
            var add = Res("Ok", Color.FromRgb(79, 227, 161));
            var del = Res("Err", Color.FromRgb(255, 107, 107));
            foreach (var vl in view.VisualLines)
            {
                int n = vl.FirstDocumentLine.LineNumber;
                double y = vl.VisualTop - view.ScrollOffset.Y;
                if (_owner._added.Contains(n)) dc.DrawRectangle(add, null, new System.Windows.Rect(1, y, 3, vl.Height));
                if (_owner._removed.ContainsKey(n)) DrawWedge(dc, del, y);
                if (vl.LastDocumentLine.NextLine is null && _owner._removed.ContainsKey(n + 1))
                    DrawWedge(dc, del, y + vl.Height);
            }
        }

        private static void DrawWedge(DrawingContext dc, Brush brush, double y)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // Triangle 6px wide and 8px tall, centred on y and pointing right.
                c.BeginFigure(new System.Windows.Point(0, y - 4), true, true);
                c.LineTo(new System.Windows.Point(6, y), true, false);
                c.LineTo(new System.Windows.Point(0, y + 4), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(brush, null, g);
        }

        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            // Unhooking the old view keeps it from redrawing this margin after the swap.
            if (oldTextView is not null) oldTextView.VisualLinesChanged -= Redraw;
            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView is not null) newTextView.VisualLinesChanged += Redraw;
        }

        private void Redraw(object? sender, System.EventArgs e) => InvalidateVisual();
    }
}
