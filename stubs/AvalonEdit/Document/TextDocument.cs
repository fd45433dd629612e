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

/// <summary>One line of the document: where it starts, how long it is (without its line break) and its number, from 1.</summary>
public sealed class DocumentLine(int lineNumber, int offset, int length) : ISegment
{
    public int LineNumber { get; } = lineNumber;
    public int Offset { get; } = offset;
    public int Length { get; } = length;
    public int EndOffset => Offset + Length;
}

/// <summary>The edits that can be undone, newest last.</summary>
public sealed class UndoStack
{
    private readonly Stack<(int Offset, string Removed, string Inserted)> _edits = new();

    public void ClearAll() => _edits.Clear();

    internal void Push(int offset, string removed, string inserted) => _edits.Push((offset, removed, inserted));
}

public sealed class TextDocument
{
    private string _text = "";

    public event EventHandler? TextChanged;

    public UndoStack UndoStack { get; } = new();

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? "");
    }

    public char GetCharAt(int offset) => _text[offset];

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public DocumentLine GetLineByOffset(int offset)
    {
        offset = Math.Clamp(offset, 0, _text.Length);
        int start = offset == 0 ? 0 : _text.LastIndexOf('\n', offset - 1) + 1;
        int number = 1 + _text.AsSpan(0, start).Count('\n');
        return new DocumentLine(number, start, LineEnd(start) - start);
    }

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text)
    {
        var removed = _text.Substring(offset, length);
        if (removed == text) return;
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        UndoStack.Push(offset, removed, text);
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
