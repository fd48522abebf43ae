// In-memory state of the stub server: the sign-in stand-in's users, sessions and codes, and each
// user's content. Handlers lock the StubState instance while they read or change it.
using Index.Windows.Core;

namespace Index.Windows.Stubs;

/// <summary>
/// Holds users, sessions and codes in memory; UserForAccessToken accepts only a "Bearer " header
/// carrying a known, unexpired access token, and Remove drops a user together with every access
/// token, refresh token and code tied to them.
/// </summary>
internal sealed class StubState
{
    public List<StubUser> Users { get; } = [];
    public Dictionary<string, (StubUser User, DateTimeOffset ExpiresAt)> AccessTokens { get; } = [];
    public Dictionary<string, StubUser> RefreshTokens { get; } = [];
    public Dictionary<string, (StubUser User, string Challenge)> AuthCodes { get; } = [];

    public StubUser? FindUser(string? email) =>
        Users.Find(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase));

    public StubUser? UserForAccessToken(string authorization) =>
        authorization.StartsWith("Bearer ", StringComparison.Ordinal)
        && AccessTokens.TryGetValue(authorization[7..], out var session)
        && session.ExpiresAt > DateTimeOffset.UtcNow
            ? session.User
            : null;

    public void Remove(StubUser user)
    {
        Users.Remove(user);
        Drop(AccessTokens, session => session.User == user);
        Drop(RefreshTokens, owner => owner == user);
        Drop(AuthCodes, grant => grant.User == user);

        static void Drop<T>(Dictionary<string, T> map, Func<T, bool> owned)
        {
            foreach (var key in map.Where(pair => owned(pair.Value)).Select(pair => pair.Key).ToArray())
                map.Remove(key);
        }
    }
}

internal sealed class StubUser(string email, string? password)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Email { get; } = email;
    public string? Password { get; } = password;
    public bool IsPremium { get; set; }
    /// <summary>Newest first.</summary>
    public List<BrainItem> Items { get; } = [];
    /// <summary>Newest first.</summary>
    public List<StoredConversation> Conversations { get; } = [];
    public Dictionary<Guid, StoredUpload> Uploads { get; } = [];
    /// <summary>The first answer to each Idempotency-Key.</summary>
    public Dictionary<string, CaptureAccepted> Captures { get; } = [];
    public List<string> Feedback { get; } = [];
}

internal sealed class StoredConversation(BrainConversation conversation)
{
    public BrainConversation Conversation { get; set; } = conversation;
    public List<BrainChatMessage> Messages { get; } = [];
}

internal sealed class StoredUpload(long byteSize, string sha256)
{
    public long ByteSize { get; } = byteSize;
    public string Sha256 { get; } = sha256;
    public byte[]? Bytes { get; set; }
    public bool IsComplete { get; set; }
}
