/*
 * Per-language counts plus preformatted text for display.
 */
namespace Boo.Workspace;

public sealed record LangStat(
    string Name,
    int Files,
    long Lines,
    double BarPercent,
    string Share)
{
    /// <summary>
    /// N0 groups digits per the current culture with no decimals, e.g. 12345 shows as 12,345.
    /// </summary>
    public string LinesText => Lines.ToString("N0");

    public string FilesText => Files.ToString("N0");
}
