/*
 * Checks the two-minute refresh margin: three minutes before expiry no refresh is needed, two
 * minutes before it is.
 */
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class SupabaseSessionTests
{
    [Fact]
    public void NeedsRefreshFromTwoMinutesBeforeExpiry()
    {
        var expiresAt = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var session = new SupabaseSession("access", "refresh", 3600, expiresAt, new SupabaseUser(Guid.NewGuid(), "a@b.example"));

        Assert.False(session.NeedsRefresh(expiresAt.AddMinutes(-3)));
        Assert.True(session.NeedsRefresh(expiresAt.AddMinutes(-2)));
    }
}
