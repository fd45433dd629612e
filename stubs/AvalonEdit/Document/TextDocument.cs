// Stand-in for AvalonEdit's TextDocument (ICSharpCode.AvalonEdit.Document): the text of an
// editor, edited by offset, with its lines and an undo history.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A stretch of the document.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

internal sealed record TextSegment(int Offset, int Length) : ISegment
{
    public int EndOffset => Offset + Length;
}

/// <summary>One line of the document as it was when asked for: where it starts, how long it is
/// (without its line break) and its number, from 1.</summary>
public sealed class DocumentLine : ISegment
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document, int lineNumber, int offset, int length)
    {
        _document = document;
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;

    /// <summary>The line after this one; null for the last line.</summary>
    public DocumentLine? NextLine => LineNumber < _document.LineCount ? _document.GetLineByNumber(LineNumber + 1) : null;
}

/// <summary>The edits that can be undone, newest last.</summary>
public sealed class UndoStack
{
    private readonly Stack<(int Offset, string Removed, string Inserted)> _edits = new();

    public void ClearAll() => _edits.Clear();

    internal void Push(int offset, string removed, string inserted) => _edits.Push((offset, removed, inserted));

    internal bool TryPop(out (int Offset, string Removed, string Inserted) edit) => _edits.TryPop(out edit);
}

public sealed class TextDocument
{
    private string _text = "";
    private List<int>? _lineStarts;          // where each line starts; rebuilt on demand after a change

    public event EventHandler? TextChanged;

    /// <summary>Each change as (offset, removed length, inserted length), before TextChanged.</summary>
    internal event Action<int, int, int>? Changed;

    public UndoStack UndoStack { get; } = new();

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? "");
    }

    internal int LineCount => LineStarts.Count;

    private List<int> LineStarts
    {
        get
        {
            if (_lineStarts is null)
            {
                _lineStarts = [0];
                for (int nl = _text.IndexOf('\n'); nl >= 0; nl = _text.IndexOf('\n', nl + 1)) _lineStarts.Add(nl + 1);
            }
            return _lineStarts;
        }
    }

    public char GetCharAt(int offset) => _text[offset];

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public DocumentLine GetLineByOffset(int offset)
    {
        int i = LineStarts.BinarySearch(Math.Clamp(offset, 0, _text.Length));
        return GetLineByNumber(i >= 0 ? i + 1 : ~i);
    }

    internal DocumentLine GetLineByNumber(int number)
    {
        int start = LineStarts[number - 1];
        return new DocumentLine(this, number, start, LineEnd(start) - start);
    }

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text) => Apply(offset, length, text, record: true);

    /// <summary>Takes back the newest edit; returns where it ends (for the caret), or -1 with nothing to undo.</summary>
    internal int Undo()
    {
        if (!UndoStack.TryPop(out var edit)) return -1;
        Apply(edit.Offset, edit.Inserted.Length, edit.Removed, record: false);
        return edit.Offset + edit.Removed.Length;
    }

    private void Apply(int offset, int length, string text, bool record)
    {
        var removed = _text.Substring(offset, length);
        if (removed == text) return;
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;
        if (record) UndoStack.Push(offset, removed, text);
        Changed?.Invoke(offset, length, text.Length);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    // Where the line that starts at start ends, before its \r\n or \n.
    private int LineEnd(int start)
    {
        int nl = _text.IndexOf('\n', start);
        if (nl < 0) return _text.Length;
        return nl > start && _text[nl - 1] == '\r' ? nl - 1 : nl;
    }
}
