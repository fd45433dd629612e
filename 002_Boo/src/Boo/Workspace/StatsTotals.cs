/*
 * Summary figures, all held as already formatted strings.
 */
namespace Boo.Workspace;

public sealed record StatsTotals(
    string TotalLines,
    string TotalFiles,
    string LanguageCount,
    string MainLanguage);
