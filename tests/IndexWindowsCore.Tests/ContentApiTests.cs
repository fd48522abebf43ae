/*
 * Runs IndexApiClient against the in-process stub server that StubFixture shares across the class,
 * each test signing up its own user so no test sees another's items. The tests cover the premium
 * gate, filing a staged capture from the outbox and replaying it, same-source links between
 * captures, item edits, a streamed chat reply kept with its conversation, and feedback followed by
 * account deletion.
 */
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class ContentApiTests(StubFixture stub) : IClassFixture<StubFixture>, IDisposable
{
    /// <summary>
    /// Each test gets its own instance and so its own folder; Dispose deletes it only if it exists,
    /// since only one test puts an outbox there.
    /// </summary>
    private readonly string outboxRoot = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));
    private readonly IndexApiClient api = stub.Api();

    public void Dispose()
    {
        if (Directory.Exists(outboxRoot)) Directory.Delete(outboxRoot, recursive: true);
    }

    [Fact]
    public async Task AccessIsNotPremiumAndGatesContentUntilTheTestsPremiumCall()
    {
        var (email, session) = await stub.SignUpAsync();

        Assert.False((await api.GetAccountAccessAsync(session.AccessToken)).IsPremium);
        // Before the premium call, listing items fails with 402 rather than returning an empty
        // list.
        var gated = await Assert.ThrowsAsync<IndexApiException>(() => api.ListItemsAsync(session.AccessToken));
        Assert.Equal(402, gated.StatusCode);

        await stub.MakePremiumAsync(email);

        Assert.True((await api.GetAccountAccessAsync(session.AccessToken, forceRefresh: true)).IsPremium);
        Assert.Empty(await api.ListItemsAsync(session.AccessToken));
    }

    [Fact]
    public async Task AStagedCaptureWithAScreenshotIsFiledOnceAndAReplayAddsNothing()
    {
        var token = (await stub.SignUpAsync(premium: true)).Session.AccessToken;
        var outbox = new OutboxStore(outboxRoot);
        var staged = OutboxStoreTests.Staged(DateTimeOffset.UtcNow, "Quarterly roadmap review");
        var screenshot = outbox.AssetPath(staged.Capture.ClientCaptureId, "screenshot.png");
        await File.WriteAllBytesAsync(screenshot, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        await outbox.EnqueueAsync(staged with { ScreenshotPath = screenshot, ScreenshotAssetId = Guid.NewGuid() });

        var pending = Assert.Single(await outbox.PendingAsync());
        // The same pending capture is sent twice: the first call files it, the second comes back
        // marked as a replay with the same item id, and the list still holds one item.
        var accepted = await api.FlushCaptureAsync(pending, token);
        var replay = await api.FlushCaptureAsync(pending, token);

        var item = Assert.Single(await api.ListItemsAsync(token));
        Assert.Equal(accepted.ItemId, item.Id);
        Assert.Equal("Quarterly roadmap review", item.Title);
        Assert.Equal(SourceKinds.ScreenContext, item.Kind);
        Assert.False(accepted.Replayed);
        Assert.True(replay.Replayed);
        Assert.Equal(accepted.ItemId, replay.ItemId);
    }

    [Fact]
    public async Task CapturesFromTheSameApplicationAreRelated()
    {
        var token = (await stub.SignUpAsync(premium: true)).Session.AccessToken;
        // Staged gives both captures the same notepad origin, which is what makes them
        // same-source.
        var first = await api.FlushCaptureAsync(OutboxStoreTests.Staged(DateTimeOffset.UtcNow, "First note"), token);
        var second = await api.FlushCaptureAsync(OutboxStoreTests.Staged(DateTimeOffset.UtcNow, "Second note"), token);

        var items = await api.ListItemsAsync(token);

        // The newer capture links out to the older one and the older one has the matching inbound
        // link, one link each.
        var outbound = Assert.Single(items.Single(item => item.Id == second.ItemId).Relationships);
        var inbound = Assert.Single(items.Single(item => item.Id == first.ItemId).Relationships);
        Assert.Equal((first.ItemId, "same_source", "outbound"), (outbound.RelatedItemId, outbound.Type, outbound.Direction));
        Assert.Equal((second.ItemId, "inbound"), (inbound.RelatedItemId, inbound.Direction));
    }

    [Fact]
    public async Task AnItemIsUpdatedAndDeleted()
    {
        var token = (await stub.SignUpAsync(premium: true)).Session.AccessToken;
        var itemId = (await api.FlushCaptureAsync(OutboxStoreTests.Staged(DateTimeOffset.UtcNow), token)).ItemId;

        // The arguments are title, annotation and user content, in that order, as the assertion
        // below shows.
        var updated = await api.UpdateItemAsync(itemId, "Renamed", "Why it matters", "My own words", token);

        Assert.Equal(("Renamed", "Why it matters", "My own words"), (updated.Title, updated.Annotation, updated.UserContent));
        Assert.Equal("Renamed", Assert.Single(await api.ListItemsAsync(token)).Title);
        await api.DeleteItemAsync(itemId, token);
        Assert.Empty(await api.ListItemsAsync(token));
        var missing = await Assert.ThrowsAsync<IndexApiException>(() => api.DeleteItemAsync(itemId, token));
        Assert.Equal(404, missing.StatusCode);
    }

    [Fact]
    public async Task AReplyStreamsCitationsAndTextAndIsKeptWithTheConversation()
    {
        var token = (await stub.SignUpAsync(premium: true)).Session.AccessToken;
        // The saved title is what the stub's reply quotes back, as the joined deltas below show.
        var itemId = (await api.FlushCaptureAsync(OutboxStoreTests.Staged(DateTimeOffset.UtcNow, "Quarterly roadmap review"), token)).ItemId;
        var conversation = await api.CreateConversationAsync("Roadmap", token);

        var events = new List<ConversationStreamEvent>();
        await foreach (var streamEvent in api.SendMessageAsync(conversation.Id, "What was in the roadmap?", token))
            events.Add(streamEvent);

        // Only the ends of the stream are pinned: a citation of the saved item first and
        // message.completed last, with the text deltas between them checked as a whole.
        Assert.Equal("citation.added", events[0].Name);
        Assert.Equal(itemId, events[0].Data.GetProperty("itemId").GetGuid());
        Assert.Equal("message.completed", events[^1].Name);
        var deltas = events.Where(value => value.Name == "text.delta").Select(value => value.Data.GetProperty("text").GetString()).ToArray();
        // More than one delta shows the reply arrived in pieces; joined they give the full
        // sentence.
        Assert.True(deltas.Length > 1);
        Assert.Equal("From what you saved: Quarterly roadmap review.", string.Concat(deltas));

        var detail = await api.GetConversationAsync(conversation.Id, token);
        // The stored conversation holds the question and the reply, with the citation kept on the
        // reply.
        Assert.Equal(["user", "assistant"], detail.Messages.Select(message => message.Role));
        Assert.Equal(itemId, Assert.Single(detail.Messages[1].Citations).ItemId);
        Assert.Equal(conversation.Id, Assert.Single(await api.ListConversationsAsync(token)).Id);

        await api.DeleteConversationAsync(conversation.Id, token);
        var deleted = await Assert.ThrowsAsync<IndexApiException>(() => api.GetConversationAsync(conversation.Id, token));
        Assert.Equal(404, deleted.StatusCode);
    }

    [Fact]
    public async Task FeedbackIsSentAndADeletedAccountsTokenIsRefused()
    {
        // No premium call here, so feedback and account deletion are shown to work for a free
        // account.
        var (email, session) = await stub.SignUpAsync();

        await api.SubmitFeedbackAsync("The capture gesture is great", Guid.NewGuid(), "1.0.0", session.AccessToken);
        await api.DeleteAccountAsync(session.AccessToken);

        // After deletion the old access token gets 401 and the password no longer signs in.
        var refused = await Assert.ThrowsAsync<IndexApiException>(() => api.GetAccountAccessAsync(session.AccessToken));
        Assert.Equal(401, refused.StatusCode);
        await Assert.ThrowsAsync<IndexApiException>(() => stub.Auth().SignInWithPasswordAsync(email, "correct horse"));
    }
}
