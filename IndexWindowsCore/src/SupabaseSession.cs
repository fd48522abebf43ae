/*
 * Records hold a session's access and refresh tokens, expiry and user.
 */
namespace Index.Windows.Core;

public sealed record SupabaseSession(
    string AccessToken,
    string RefreshToken,
    long ExpiresIn,
    DateTimeOffset ExpiresAt,
    SupabaseUser User)
{
    /// <summary>
    /// True from two minutes before expiry onward: with ExpiresAt at 10:00, it returns true from
    /// 09:58.
    /// </summary>
    public bool NeedsRefresh(DateTimeOffset now) => ExpiresAt <= now.AddMinutes(2);
}

public sealed record SupabaseUser(Guid Id, string Email);
