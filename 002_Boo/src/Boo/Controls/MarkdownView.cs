/*
 * Rebuilds a FlowDocument from the Markdown string on every property change, and once in the
 * constructor, walking it line by line and making each line a fenced code block, heading, list
 * item, quote or plain paragraph. Styled then splits inline backtick code and double-asterisk bold
 * out of the text. A running list variable gathers consecutive list items into one List block, and
 * any other kind of line resets it. Vertical scrolling is turned off and wheel events go to the
 * parent, so an outer scroller moves instead.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Boo.Controls;

/// <summary>
/// Muestra Markdown de forma sencilla: títulos, listas, bloques de código, citas y párrafos, con
/// <c>código</c> y <b>negrita</b> dentro de las líneas. Solo lectura y seleccionable.
/// </summary>
public sealed partial class MarkdownView : FlowDocumentScrollViewer
{
    /// <summary>
    /// The property-changed callback re-renders the whole document; the default value is the empty
    /// string.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(nameof(Markdown), typeof(string),
        typeof(MarkdownView), new PropertyMetadata("", (d, _) => ((MarkdownView)d).Render()));

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    public MarkdownView()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        SetResourceReference(ForegroundProperty, "Text");
        // Setting the default value raises no change callback, so this call builds the initial
        // empty document.
        Render();
    }

    /// <summary>Sin barra propia, la rueda es del ScrollViewer de fuera: se le pasa a quien la contiene.</summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // The original event is marked handled so this viewer doesn't consume it, and a new wheel
        // event with the same delta is raised on the visual parent.
        e.Handled = true;
        (VisualTreeHelper.GetParent(this) as UIElement)?.RaiseEvent(
            new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = this });
    }

    /// <summary>
    /// Group 1 holds the hashes (1 to 6) and group 2 the text; whitespace after the hashes is
    /// required, so "#tag" stays a paragraph.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex Heading();

    /// <summary>
    /// Matches -, * or + bullets, or a number followed by . or ), after optional indentation; group
    /// 1 is the item text. Indentation is not tracked, so nested items land in the same flat list.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:[-*+]|\d+[.)])\s+(.*)$")]
    private static partial Regex ListItem();

    /// <summary>
    /// The capturing group makes Regex.Split keep the code and bold spans in its result, between
    /// the plain text around them.
    /// </summary>
    [GeneratedRegex(@"(`[^`]+`|\*\*[^*]+\*\*)")]
    private static partial Regex Inline();

    private void Render()
    {
        var doc = new FlowDocument { PagePadding = new Thickness(0) };
        doc.SetResourceReference(FlowDocument.FontFamilyProperty, "UiFont");
        doc.FontSize = 13.5;
        List? list = null;
        // Line endings are normalised to \n first, so \r\n and \n input split the same way.
        var lines = (Markdown ?? "").ReplaceLineEndings("\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                var code = new List<string>();
                while (++i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)) code.Add(lines[i]);
                var block = new Paragraph(new Run(string.Join("\n", code))) { Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 8) };
                block.SetResourceReference(Paragraph.FontFamilyProperty, "Mono");
                block.SetResourceReference(Paragraph.BackgroundProperty, "CodeBg");
                block.SetResourceReference(Paragraph.ForegroundProperty, "CodeInk");
                doc.Blocks.Add(block);
                list = null;
            }
            else if (Heading().Match(line) is { Success: true } h)
            {
                // Size drops by 2 per level: "#" gives 20 and "######" gives 10.
                doc.Blocks.Add(Styled(h.Groups[2].Value, new Paragraph
                {
                    FontSize = 22 - 2 * h.Groups[1].Length, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4),
                }));
                list = null;
            }
            else if (ListItem().Match(line) is { Success: true } item)
            {
                if (list is null)
                {
                    // The marker comes from the first item only: a list that starts with "1."
                    // stays numbered even if later items are bullets.
                    list = new List { Margin = new Thickness(0, 2, 0, 6), MarkerStyle = char.IsDigit(line.TrimStart()[0]) ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
                    doc.Blocks.Add(list);
                }
                list.ListItems.Add(new ListItem(Styled(item.Groups[1].Value, new Paragraph { Margin = new Thickness(0) })));
            }
            else if (line.Trim().Length > 0)
            {
                var quote = line.TrimStart().StartsWith('>');
                // TrimStart('>') strips every leading '>', so ">> note" shows "note"; quotes are
                // dimmed but not indented.
                var paragraph = Styled(quote ? line.TrimStart().TrimStart('>').Trim() : line, new Paragraph { Margin = new Thickness(0, 2, 0, 6) });
                if (quote) paragraph.SetResourceReference(Paragraph.ForegroundProperty, "TextDim");
                doc.Blocks.Add(paragraph);
                list = null;
            }
            else list = null;
        }
        Document = doc;
    }

    /// <summary>El texto de una línea con su <c>código</c> y su <b>negrita</b>.</summary>
    private static Paragraph Styled(string text, Paragraph paragraph)
    {
        // Empty pieces, which Split yields when the text starts or ends with a match, are dropped.
        foreach (var part in Inline().Split(text).Where(p => p.Length > 0))
        {
            if (part.Length > 2 && part[0] == '`')
            {
                // Removes one backtick on each side: "`x = 1`" shows "x = 1" in the mono font on
                // the code background.
                var run = new Run(part[1..^1]);
                run.SetResourceReference(Run.FontFamilyProperty, "Mono");
                run.SetResourceReference(Run.BackgroundProperty, "CodeBg");
                paragraph.Inlines.Add(run);
            }
            else if (part.Length > 4 && part.StartsWith("**", StringComparison.Ordinal))
                paragraph.Inlines.Add(new Bold(new Run(part[2..^2])));
            else paragraph.Inlines.Add(new Run(part));
        }
        return paragraph;
    }
}
