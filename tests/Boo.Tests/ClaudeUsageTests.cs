/*
 * Checks that ClaudeUsage.Parse turns a plan-usage printout into UsageLimit entries, each with a
 * Spanish label, a percentage and an optional Spanish reset text, in input order.
 */
using Boo.Ai;

namespace Boo.Tests;

public sealed class ClaudeUsageTests
{
    [Fact]
    public void ParseReadsEachLimitInSpanishAndSkipsOtherLines()
    {
        var limits = ClaudeUsage.Parse("""
            Usage for your plan
            Current session: 12% used · resets 3:45pm (Europe/Madrid)
            Current week (all models): 40% used · resets Jul 23, 10:30am (Europe/Madrid)
            Current week (Sonnet only): 5% used · resets Jul 24 (Europe/Madrid)
            Current week (Opus): 0% used
            Extra usage: 3% used
            """);

        // Times become 24-hour ("3:45pm" gives "a las 15:45"), and dates become day plus lowercase
        // month. A model name in parentheses becomes the label, a line without a reset gets null,
        // and the Extra usage line yields no entry.
        Assert.Equal(
            [new("Sesión", 12, "a las 15:45"), new("Semana", 40, "el 23 jul a las 10:30"),
             new("Sonnet only", 5, "el 24 jul"), new UsageLimit("Opus", 0, null)],
            limits);
    }
}
