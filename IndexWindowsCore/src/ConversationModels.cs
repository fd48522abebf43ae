/*
 * Immutable records model a chat conversation, its messages and the citations attached to each
 * message. BrainConversationDetail pairs one conversation with its message list. Scope and
 * SourceLocator keep raw JSON values keyed by name, so their shape is not fixed by these types.
 */
using System.Text.Json;

namespace Index.Windows.Core;

public sealed record BrainConversation(
    Guid Id,
    string? Title,
    Dictionary<string, JsonElement> Scope,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record BrainCitation(
    Guid Id,
    Guid ItemId,
    Guid? ChunkId,
    string Quote,
    Dictionary<string, JsonElement> SourceLocator,
    int Ordinal);

public sealed record BrainChatMessage(
    Guid Id,
    string Role,
    string Status,
    string Content,
    int Sequence,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt,
    IReadOnlyList<BrainCitation> Citations);

public sealed record BrainConversationDetail(
    BrainConversation Conversation,
    IReadOnlyList<BrainChatMessage> Messages);
