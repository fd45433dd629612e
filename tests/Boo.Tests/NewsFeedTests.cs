/*
 * Checks which news entries count as new: none for a null or current last-seen version, all after
 * 0.1.
 */
using Boo.Services;

namespace Boo.Tests;

public sealed class NewsFeedTests
{
    [Fact]
    public void OnlyVersionsAfterTheLastSeenAreNewAndAFirstRunShowsNone()
    {
        Assert.Empty(NewsFeed.WithNew(null));
        Assert.Empty(NewsFeed.WithNew(NewsFeed.Current.ToString()));
        Assert.Equal(NewsFeed.All, NewsFeed.WithNew("0.1"));
    }
}
