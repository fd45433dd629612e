using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Boo.Services;
using Boo.Workspace.Lsp;

namespace Boo.Workspace.Completion;

/// <summary>
/// Combines the language server's completions with the words from the project and the language's
/// own vocabulary. The local suggestions are shown at once, and the server's replace them in the
/// same window when they arrive.
/// </summary>
public sealed class CompletionController
{
    private readonly TextEditor _editor;
    private readonly LspManager _lsp;
    private readonly ProjectWords _words;
    private CompletionWindow? _window;
    private int _request;
    private string? _path;
    private LanguageInfo? _lang;
    private int _dismissedWordStart = -1;

    public CompletionController(TextEditor editor, LspManager lsp, ProjectWords words)
    {
        _editor = editor;
        _lsp = lsp;
        _words = words;
        editor.TextArea.TextEntering += OnTextEntering;
        editor.TextArea.TextEntered += OnTextEntered;
        editor.PreviewKeyDown += OnPreviewKeyDown;
    }

    public void SetDocument(string? path, LanguageInfo? lang)
    {
        _window?.Close();
        _request++;   // lo que aún pida el documento anterior ya no se muestra
        _path = path;
        _lang = lang;
        // The remembered word start is an offset into the previous document.
        _dismissedWordStart = -1;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '@';

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Space || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control) return;
        // Marked handled so the editor doesn't also insert a space.
        e.Handled = true;
        var (start, prefix) = WordBeforeCaret();                // ctrl+Space shows the menu from anywhere
        _ = OpenAsync(start, prefix, null, explicitRequest: true);
    }

    private void OnTextEntering(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // A separator closes the list before it is inserted. This lets OnTextEntered, which skips
        // while a window is open, open a new list after ".".
        if (_window != null && e.Text.Length > 0 && !IsWordChar(e.Text[0])) _window.Close();
    }

    private void OnTextEntered(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only single typed characters open the list, so pasted text never does.
        if (_lang == null || _path == null || e.Text.Length != 1 || _window != null) return;
        var c = e.Text[0];
        if (IsWordChar(c))
        {
            var (start, prefix) = WordBeforeCaret();
            // At least two characters are needed, and a word starting with a digit is taken as a
            // number and ignored.
            if (prefix.Length >= 2 && start != _dismissedWordStart && !char.IsDigit(prefix[0]))
                _ = OpenAsync(start, prefix, null, false);
        }
        else _ = OpenTriggerAsync(c.ToString());               // "." and similar
    }

    private async Task OpenTriggerAsync(string trigger)
    {
        if (_lang == null) return;
        var task = _lsp.GetClientAsync(_lang);
        var client = task.IsCompletedSuccessfully ? task.Result : null;
        if (client == null) return;
        // "." is always tried, even when the server doesn't list it among its trigger characters.
        if (trigger != "." && !client.TriggerCharacters.Contains(trigger)) return;
        await OpenAsync(_editor.CaretOffset, "", trigger, false);
    }

    private (int start, string prefix) WordBeforeCaret()
    {
        var doc = _editor.Document;
        var caret = _editor.CaretOffset;
        var start = caret;
        while (start > 0 && IsWordChar(doc.GetCharAt(start - 1))) start--;
        return (start, doc.GetText(start, caret - start));
    }

    private async Task OpenAsync(int start, string prefix, string? trigger, bool explicitRequest)
    {
        // Callers discard this task, so every failure is caught and logged here rather than left
        // unobserved.
        try { await OpenCoreAsync(start, prefix, trigger, explicitRequest); }
        catch (Exception ex) { BooLog.Error($"autocompletado ({_lang?.Name}, «{prefix}»)", ex); }
    }

    private async Task OpenCoreAsync(int start, string prefix, string? trigger, bool explicitRequest)
    {
        if (_lang is not { } lang || _path is not { } path) return;
        // Each request takes a new number, and SetDocument also advances it. A server answer is
        // used only if no later request started while it was awaited (checked after the call
        // returns).
        var request = ++_request;
        // The caret is captured before any await. The server is asked about this position, even if
        // typing moves the caret while the answer is pending.
        var caretAtRequest = _editor.CaretOffset;
        CompletionWindow? shown = null;

        if (trigger == null)
        {
            var basics = BasicItems(lang, prefix, explicitRequest).ToList();
            if (basics.Count > 0)
            {
                ShowWindow(start, prefix, basics);
                shown = _window;
            }
        }

        var task = _lsp.GetClientAsync(lang);
        // Only a client that is already running is used. Completion never waits for the server to
        // start, so the local items cover that time.
        LspClient? client = task.IsCompletedSuccessfully ? task.Result : null;
        if (client == null || !_lsp.IsOpen(path)) return;

        IReadOnlyList<LspCompletion> remote;
        try
        {
            await _lsp.FlushAsync(path);
            var line = _editor.Document.GetLineByOffset(caretAtRequest);
            // If the server takes longer than six seconds, or the call fails in any way, the
            // request is dropped silently and only the local list stays.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            remote = await client.CompletionAsync(path, line.LineNumber - 1, caretAtRequest - line.Offset, trigger, cts.Token);
        }
        catch (Exception) { return; }

        if (remote.Count == 0 || request != _request) return;
        var (nowStart, nowPrefix) = WordBeforeCaret();
        // A different word start means the user typed a separator and began another word since the
        // request, so the answer is stale.
        if (trigger == null && nowStart != start) return;                      // the word has already ended sooner
        // If the caret moved back before the trigger point, for example with Backspace, the
        // trigger the answer was for is gone.
        if (trigger != null && _editor.CaretOffset < caretAtRequest) return;

        // With nothing typed (right after ".") the server's order is kept as it comes. Otherwise
        // only the items containing the typed word remain, those starting with it in the same case
        // first, then ordered by kind and by the server's sort key.
        IReadOnlyList<LspCompletion> ordered = nowPrefix.Length == 0
                ? remote
                : remote.Where(s => s.Label.Contains(nowPrefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.Label.StartsWith(nowPrefix, StringComparison.Ordinal) ? 0
                                    : s.Label.StartsWith(nowPrefix, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                        .ThenBy(s => KindRank(s.Kind))
                        .ThenBy(s => s.SortKey, StringComparer.Ordinal).ToList();

        // Priorities count down from 1000 plus the count, so server order is kept and every server
        // item ranks above the local ones (1 to 4). With 3 items they get 1003, 1002 and 1001.
        var priority = 1000.0 + ordered.Count;
        var items = ordered.Take(400).Select(s => (ICompletionData)new Item(
            s.Label, s.InsertText, s.Kind, Describe(s), priority--)).ToList();

        // When the window is open for the same request, its contents are updated rather than
        // recreated.
        if (shown != null && _window == shown)
        {
            var data = shown.CompletionList.CompletionData;
            data.Clear();
            foreach (var it in items) data.Add(it);
            shown.CompletionList.SelectItem(nowPrefix);
        }
        else if (_window == null) ShowWindow(trigger == null ? start : caretAtRequest, nowPrefix, items);
    }

    /// <summary>With nothing typed, words are only listed when the menu was asked for explicitly;
    /// otherwise a word matches when it contains the typed text and isn't that text itself.</summary>
    private static bool Matches(string word, string prefix, bool explicitRequest)
        => prefix.Length == 0 ? explicitRequest : word.Contains(prefix, StringComparison.OrdinalIgnoreCase) && word != prefix;

    /// <summary>The language's own vocabulary, plus what's already in this file, plus the words from
    /// the rest of the project: so completion works before the language server has finished loading
    /// too, and still gives suggestions if it isn't there at all.</summary>
    private IEnumerable<ICompletionData> BasicItems(LanguageInfo lang, string prefix, bool explicitRequest)
    {
        // A local function with the same name hides the static one, so the type name is needed to
        // call it.
        bool Matches(string w) => CompletionController.Matches(w, prefix, explicitRequest);

        // The typed word itself is seeded so it is never suggested. Because each source adds to
        // the same set, a word appears once, under the first source that yields it. Comparison is
        // case-sensitive, so words differing only in case are all listed.
        var seen = new HashSet<string>(StringComparer.Ordinal) { prefix };
        var text = _editor.Document.Text;

        // Only the symbols visible from where the caret is.
        var symbols = DocumentSymbols.At(text, lang, _editor.CaretOffset);
        foreach (var w in symbols.Visible.Where(Matches).Where(seen.Add))
            yield return new Item(w, w, "variable", null, 4);
        foreach (var w in lang.Keywords.Where(Matches).Where(seen.Add))
            yield return new Item(w, w, "palabra clave", null, 3);

        // "The text has this word" is a weak sign for languages in lowercase (templates, styles),
        // where it covers everything. In languages with uppercase it is a good filter:
        // it leaves out the method's parameters and locals, which are in lowercase.
        var fromFile = lang.Family is "csharp" or "java";

        bool Identifier(string w) => !symbols.Hidden.Contains(w) && (!fromFile || char.IsUpper(w[0]) || w[0] == '@');
        // Each of the file and project sources adds at most 300 words.
        foreach (var w in ProjectWords.FromText(text).Where(Matches).Where(Identifier).Where(seen.Add).Take(300))
            yield return new Item(w, w, "en este archivo", null, 2);
        foreach (var w in _words.Get(lang).Where(Matches).Where(Identifier).Where(seen.Add).Take(300))
            yield return new Item(w, w, "en el proyecto", null, 1);
    }

    /// <summary>The server's detail and documentation as plain wrapped text, cut short when it
    /// gets long.</summary>
    private static object? Describe(LspCompletion s)
    {
        var text = string.Join("\n\n", new[] { s.Detail, s.Documentation }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (text.Length == 0) return null;
        return new TextBlock
        {
            Text = text.Length > 1200 ? text[..1200] + "…" : text,       // big XML docs get long
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 460
        };
    }

    private void ShowWindow(int start, string prefix, List<ICompletionData> items)
    {
        var window = new CompletionWindow(_editor.TextArea)
        {
            StartOffset = start,
            EndOffset = _editor.CaretOffset,
            CloseWhenCaretAtBeginning = true,
            MinWidth = 280,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            BorderThickness = new Thickness(1),
            SizeToContent = SizeToContent.Height,
            MaxHeight = 320
        };
        Theme(window);
        foreach (var it in items) window.CompletionList.CompletionData.Add(it);
        window.Closed += (_, _) =>
        {
            // Only cleared when this is still the current window, since a newer one may already
            // have replaced it.
            if (_window == window) _window = null;
            // Closing with Escape remembers the word start, so further typing in that word doesn't
            // reopen the list. Ctrl+Space still does, and SetDocument clears it.
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Escape)) _dismissedWordStart = start;
        };
        try
        {
            window.Show();
            _window = window;
            if (prefix.Length > 0) window.CompletionList.SelectItem(prefix);
            // If the typed prefix filtered out every item, the window is closed rather than left
            // open and empty.
            if (window.CompletionList.ListBox?.Items is { Count: 0 }) window.Close();
        }
        catch { _window = null; throw; }
    }

    private static readonly Lazy<Style> ItemStyle = new(() => (Style)System.Windows.Markup.XamlReader.Parse("""
        <Style TargetType="ListBoxItem" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="ListBoxItem">
                <Border x:Name="b" Background="Transparent" CornerRadius="9" Padding="10,4" Margin="4,1">
                  <ContentPresenter/>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="b" Property="Background" Value="{DynamicResource HoverWash}"/></Trigger>
                  <Trigger Property="IsSelected" Value="True"><Setter TargetName="b" Property="Background" Value="{DynamicResource Panel2}"/></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """));

    private static void Theme(CompletionWindow w)
    {
        w.SetResourceReference(Control.BackgroundProperty, "Panel");
        w.SetResourceReference(Control.BorderBrushProperty, "LineStrong");
        w.SetResourceReference(Control.ForegroundProperty, "Text");
        w.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        w.Loaded += (_, _) =>                                   // ListBox is only created when the window opens
        {
            var list = w.CompletionList.ListBox;
            if (list == null) return;
            list.Background = System.Windows.Media.Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            list.SetResourceReference(Control.ForegroundProperty, "Text");
            list.ItemContainerStyle = ItemStyle.Value;
        };
    }

    private sealed class Item(string label, string insert, string kind, object? description, double priority) : ICompletionData
    {
        public System.Windows.Media.ImageSource? Image => null;
        public string Text => label;
        public object Description => description!;
        public double Priority => priority;
        private object? _content;

        /// <summary>Content with the kind on the right, the way an IDE does it. It's a field because
        /// AvalonEdit asks for it several times per item (once to measure, once each time it paints).</summary>
        public object Content => _content ??= Build();

        private object Build()
        {
            var row = new DockPanel { LastChildFill = true };
            var k = new TextBlock { Text = kind, FontSize = 11.5, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            k.SetResourceReference(TextBlock.ForegroundProperty, "TextFaint");
            DockPanel.SetDock(k, Dock.Right);
            var text = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            text.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            row.Children.Add(k);
            row.Children.Add(text);
            return row;
        }

        public void Complete(TextArea textArea, ICSharpCode.AvalonEdit.Document.ISegment completionSegment, EventArgs insertionRequestEventArgs)
            => textArea.Document.Replace(completionSegment, insert);
    }

    /// <summary>Order within the same prefix: variables, fields, properties and constants first,
    /// then methods, events and functions, then everything else, keywords last.</summary>
    internal static int KindRank(string kind) => kind switch
    {
        "variable" or "campo" or "propiedad" or "constante" => 0,
        "método" or "evento" or "función" => 1,
        "palabra clave" => 3,
        _ => 2
    };
}
