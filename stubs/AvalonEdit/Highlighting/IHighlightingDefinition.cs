// Stand-in for AvalonEdit's highlighting definitions (ICSharpCode.AvalonEdit.Highlighting): a
// language's colouring, as rules that each colour what their regular expression matches.
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }

    HighlightingRuleSet MainRuleSet { get; }
}

public sealed class HighlightingRuleSet
{
    /// <summary>Tried in order: where two rules match, the first one colours.</summary>
    public IList<HighlightingRule> Rules { get; } = [];
}

public sealed class HighlightingRule
{
    public required Regex Regex { get; init; }

    public required HighlightingColor Color { get; init; }
}

public sealed class HighlightingColor
{
    public Color? Foreground { get; set; }

    public bool Bold { get; set; }

    public bool Italic { get; set; }
}
