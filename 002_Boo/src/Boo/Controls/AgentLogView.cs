using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Boo.Controls;

/// <summary>
/// The agent tab's read view: the session as an editorial log — your commands with their
/// captured output underneath, one continuous stream like a transcript. A RichTextBox on a
/// FlowDocument so output can be selected and read back and so commands and output can be
/// toned differently without a heavyweight grid.
/// </summary>
public sealed class AgentLogView : RichTextBox
{
    private const int MaxBlocks = 2000;

    public AgentLogView()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(8, 6, 8, 6);
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        FocusVisualStyle = null;
        Cursor = Cursors.IBeam;
        SetResourceReference(BackgroundProperty, "CodeBg");
        SetResourceReference(ForegroundProperty, "CodeInk");
        SetResourceReference(FontFamilyProperty, "Mono");
        SetResourceReference(SelectionBrushProperty, "Accent");
        FontSize = 13;
        // The menu is looked up once, at construction. If the resource is missing, the control
        // keeps no custom menu.
        if (TryFindResource("ReadMenu") is ContextMenu menu)
        {
            ContextMenu = menu;
        }

        Document = new FlowDocument { PagePadding = new Thickness(0) };
        Document.SetResourceReference(FlowDocument.FontFamilyProperty, "Mono");
        Document.FontSize = 13;
    }

    /// <summary>Section divider: a transport restart or a finished agent turn.</summary>
    public void AddTurnHeader(string text)
    {
        var p = new Paragraph(Brushed(new Run("── " + text + " ──"), "TextFaint"))
        {
            Margin = new Thickness(0, 12, 0, 6),
        };
        Append(p);
    }

    /// <summary>A shell command of your own, echoed in the agent's colours. Commands run in the
    /// background are marked as such; their output arrives only on an [output: …] note.</summary>
    public void AddCommand(string command, string description, bool background)
    {
        var p = new Paragraph { Margin = new Thickness(0, 8, 0, 2) };
        if (!string.IsNullOrWhiteSpace(description))
        {
            p.Inlines.Add(Brushed(new Run("# " + description.Trim()), "TextFaint"));
            p.Inlines.Add(new LineBreak());
        }
        p.Inlines.Add(Brushed(new Run("❯ ") { FontWeight = FontWeights.Bold }, "AccentText"));
        p.Inlines.Add(new Run(command.Trim()) { FontWeight = FontWeights.Bold });
        if (background)
        {
            p.Inlines.Add(Brushed(new Run("  (en segundo plano)"), "TextFaint"));
        }
        Append(p);
    }

    /// <summary>The output captured after a command: quiet when it succeeded (dim), red when it failed.</summary>
    public void AddOutput(string output, bool isError)
    {
        var text = output.Replace("\r\n", "\n").TrimEnd();
        // Escape codes are stripped before the empty check. Output made only of colour codes or
        // whitespace shows the placeholder.
        text = Regex.Replace(text, @"\x1B\[[0-9;?]*[ -/]*[@-~]", ""); // strip terminal colour codes
        var lines = text.Split('\n');
        // For example, 1000 lines keep the first 400 plus "… y 600 líneas más".
        if (lines.Length > 400)
        {
            text = string.Join('\n', lines.Take(400)) + $"\n… y {lines.Length - 400} líneas más";
        }

        var p = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
        if (text.Length == 0)
        {
            p.Inlines.Add(Brushed(new Run("(sin salida)"), "TextFaint"));
        }
        else
        {
            var run = new Run(text);
            if (isError)
            {
                Brushed(run, "Err");
            }
            p.Inlines.Add(run);
        }
        // The failure marker is added even when the output is empty.
        if (isError)
        {
            p.Inlines.Add(new LineBreak());
            p.Inlines.Add(Brushed(new Run("✗ falló") { FontWeight = FontWeights.Bold }, "Err"));
        }
        Append(p);
    }

    /// <summary>A faint local note (e.g. "el agente actualizó esta pestaña").</summary>
    public void AddNote(string text)
    {
        var p = new Paragraph(Brushed(new Run(text), "TextFaint")) { Margin = new Thickness(0, 0, 0, 4) };
        Append(p);
    }

    private void Append(Block block)
    {
        // Measure before adding the block, because the new block grows ExtentHeight. The 24px
        // slack still counts a view that sits just short of the bottom as "at the end". A reader
        // who has scrolled up is not pulled down.
        var wasAtEnd = VerticalOffset + ViewportHeight >= ExtentHeight - 24;
        Document.Blocks.Add(block);
        // Each Add* call appends one paragraph, so this keeps about the last 2000 entries. The
        // oldest are dropped first.
        while (Document.Blocks.Count > MaxBlocks)
        {
            Document.Blocks.Remove(Document.Blocks.FirstBlock);
        }
        if (wasAtEnd)
        {
            // Queued at Background priority so layout has measured the new block first. Scrolling
            // right away would stop short of it.
            Dispatcher.BeginInvoke(ScrollToEnd, DispatcherPriority.Background);
        }
    }

    private static T Brushed<T>(T inline, string key) where T : TextElement
    {
        // A resource reference rather than a fixed brush, so existing runs recolour when the theme
        // changes.
        inline.SetResourceReference(TextElement.ForegroundProperty, key);
        return inline;
    }
}
