// A small working replacement for the Index content API (/v1), which can't be had here. It keeps
// each user's items, conversations, uploads, captures and feedback in memory and answers from
// them, as IndexApiClient calls it. Its subscription check answers "not premium" for every user;
// only a test's own call to POST /stub/premium makes one premium.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Index.Windows.Core;
using static Index.Windows.Stubs.StubServer;

namespace Index.Windows.Stubs;

internal static class ContentApi
{
    public static void Map(WebApplication app, StubState state)
    {
        var api = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
        {
            StubUser? user;
            lock (state) user = state.UserForAccessToken(context.HttpContext.Request.Headers.Authorization.ToString());
            if (user is null) return Error(401, "Sign in to Index to continue.");
            context.HttpContext.Items[nameof(StubUser)] = user;
            return await next(context);
        });
        // Items, conversations, uploads and captures need Index Pro.
        var gated = api.MapGroup("/").AddEndpointFilter(async (context, next) =>
            Caller(context.HttpContext).IsPremium ? await next(context) : Error(402, "Index Pro is required."));

        app.MapPost("/stub/premium", (PremiumRequest body) =>
        {
            lock (state)
            {
                var user = state.FindUser(body.Email);
                if (user is null) return Error(404, "No such user.");
                user.IsPremium = true;
                return Results.NoContent();
            }
        });

        api.MapGet("/account/access", (HttpContext context) =>
            Json(new AccountAccessResponse(new AccountAccess(Caller(context).IsPremium, null, DateTimeOffset.UtcNow))));

        api.MapDelete("/account", (HttpContext context) =>
        {
            lock (state) state.Remove(Caller(context));
            return Results.NoContent();
        });

        api.MapPost("/feedback", (HttpContext context, FeedbackRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Body)) return Error(400, "Feedback needs a message.");
            lock (state) Caller(context).Feedback.Add(body.Body);
            return Results.NoContent();
        });

        gated.MapGet("/items", (HttpContext context) =>
        {
            lock (state) return Json(new { items = Caller(context).Items.ToArray() });
        });

        gated.MapPatch("/items/{id:guid}", (HttpContext context, Guid id, UpdateItemRequest body) =>
        {
            lock (state)
            {
                var items = Caller(context).Items;
                var index = items.FindIndex(item => item.Id == id);
                if (index < 0) return NotFound();
                items[index] = items[index] with
                {
                    Title = body.Title,
                    Annotation = body.Annotation,
                    UserContent = body.Content,
                    UpdatedAt = DateTimeOffset.UtcNow,
                };
                return Json(new { item = items[index] });
            }
        });

        gated.MapDelete("/items/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state) return Caller(context).Items.RemoveAll(item => item.Id == id) > 0 ? Results.NoContent() : NotFound();
        });

        gated.MapGet("/conversations", (HttpContext context, int? limit) =>
        {
            lock (state)
                return Json(new { conversations = Caller(context).Conversations.Take(limit ?? 100).Select(stored => stored.Conversation).ToArray() });
        });

        gated.MapPost("/conversations", (HttpContext context, CreateConversationRequest body) =>
        {
            var now = DateTimeOffset.UtcNow;
            var scope = new Dictionary<string, JsonElement> { ["itemIds"] = JsonSerializer.SerializeToElement(body.ItemIds ?? [], IndexJson.Options) };
            var conversation = new BrainConversation(Guid.NewGuid(), body.Title, scope, now, now);
            lock (state) Caller(context).Conversations.Insert(0, new StoredConversation(conversation));
            return Json(new { conversation });
        });

        gated.MapGet("/conversations/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                var stored = Caller(context).Conversations.Find(value => value.Conversation.Id == id);
                return stored is null ? NotFound() : Json(new BrainConversationDetail(stored.Conversation, stored.Messages.ToArray()));
            }
        });

        gated.MapDelete("/conversations/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state)
                return Caller(context).Conversations.RemoveAll(value => value.Conversation.Id == id) > 0 ? Results.NoContent() : NotFound();
        });

        gated.MapPost("/conversations/{id:guid}/cancel", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                var stored = Caller(context).Conversations.Find(value => value.Conversation.Id == id);
                if (stored is null) return NotFound();
                for (var index = 0; index < stored.Messages.Count; index++)
                {
                    if (stored.Messages[index].Status == "generating")
                        stored.Messages[index] = stored.Messages[index] with { Status = "cancelled", CompletedAt = DateTimeOffset.UtcNow };
                }
                return Results.NoContent();
            }
        });

        gated.MapPost("/conversations/{id:guid}/messages", async (HttpContext context, Guid id, MessageRequest body) =>
        {
            var question = body.Content?.Trim();
            if (string.IsNullOrEmpty(question)) return Error(400, "A message needs content.");
            StoredConversation? stored;
            BrainItem[] matches;
            BrainChatMessage answer;
            lock (state)
            {
                var user = Caller(context);
                stored = user.Conversations.Find(value => value.Conversation.Id == id);
                if (stored is null) return NotFound();
                var asked = Words(question);
                matches = user.Items.Where(item => Words(string.Join(' ', item.Title, item.Annotation, item.UserContent, item.ExtractedText, item.CanonicalUrl)).Overlaps(asked)).ToArray();
                var now = DateTimeOffset.UtcNow;
                var sequence = stored.Messages.Count;
                stored.Messages.Add(new BrainChatMessage(Guid.NewGuid(), "user", "completed", question, sequence, now, now, []));
                answer = new BrainChatMessage(Guid.NewGuid(), "assistant", "generating", string.Empty, sequence + 1, now, null, []);
                stored.Messages.Add(answer);
                stored.Conversation = stored.Conversation with { UpdatedAt = now };
            }

            var reply = matches.Length == 0
                ? "Nothing you have saved matches that question yet."
                : "From what you saved: " + string.Join("; ", matches.Select(item => item.Title ?? "an untitled item")) + ".";
            context.Response.ContentType = "text/event-stream";
            foreach (var item in matches) await SendEventAsync(context, "citation.added", new { itemId = item.Id });
            foreach (var text in Regex.Split(reply, "(?<= )")) await SendEventAsync(context, "text.delta", new { text });

            var citations = matches.Select((item, ordinal) => new BrainCitation(Guid.NewGuid(), item.Id, null, item.Title, new(), ordinal)).ToArray();
            lock (state)
            {
                // A reply cancelled meanwhile stays cancelled.
                var index = stored.Messages.FindIndex(message => message.Id == answer.Id && message.Status == "generating");
                if (index >= 0)
                    stored.Messages[index] = answer with { Status = "completed", Content = reply, CompletedAt = DateTimeOffset.UtcNow, Citations = citations };
            }
            await SendEventAsync(context, "message.completed", new { messageId = answer.Id });
            return Results.Empty;
        });

        gated.MapPost("/uploads/initiate", (HttpContext context, UploadRequest body) =>
        {
            var uploadId = Guid.NewGuid();
            lock (state) Caller(context).Uploads[uploadId] = new StoredUpload(body.ByteSize, body.Sha256);
            var request = context.Request;
            var plan = new UploadPlan(
                $"{request.Scheme}://{request.Host}/v1/uploads/{uploadId:D}/content",
                "PUT",
                new Dictionary<string, string> { ["Content-Type"] = body.ContentType },
                true);
            return Json(new UploadInitiateResult(uploadId, "pending", plan));
        });

        gated.MapPut("/uploads/{id:guid}/content", async (HttpContext context, Guid id) =>
        {
            using var bytes = new MemoryStream();
            await context.Request.Body.CopyToAsync(bytes, context.RequestAborted);
            lock (state)
            {
                if (!Caller(context).Uploads.TryGetValue(id, out var upload)) return NotFound();
                upload.Bytes = bytes.ToArray();
                return Results.NoContent();
            }
        });

        gated.MapPost("/uploads/{id:guid}/complete", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                if (!Caller(context).Uploads.TryGetValue(id, out var upload)) return NotFound();
                if (upload.Bytes is null
                    || upload.Bytes.LongLength != upload.ByteSize
                    || !string.Equals(Convert.ToHexString(SHA256.HashData(upload.Bytes)), upload.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Error(409, "The uploaded file does not match its declared size and checksum.");
                upload.IsComplete = true;
                return Json(new { uploadId = id, status = "complete" });
            }
        });

        gated.MapPost("/captures", (HttpContext context, CaptureEnvelope capture) =>
        {
            var key = context.Request.Headers["Idempotency-Key"].ToString();
            if (key.Length == 0) key = capture.ClientCaptureId.ToString("D");
            lock (state)
            {
                var user = Caller(context);
                if (user.Captures.TryGetValue(key, out var first)) return Json(first with { Replayed = true });
                if (capture.Assets.Any(asset => !user.Uploads.TryGetValue(asset.UploadId, out var upload) || !upload.IsComplete))
                    return Error(409, "The capture's upload is not complete.");

                var now = DateTimeOffset.UtcNow;
                var itemId = Guid.NewGuid();
                var source = capture.Origin.SourceApplication;
                var relationships = new List<BrainItemRelationship>();
                for (var index = 0; !string.IsNullOrEmpty(source) && index < user.Items.Count; index++)
                {
                    var earlier = user.Items[index];
                    if (SourceApplication(earlier) != source) continue;
                    relationships.Add(SameSource(earlier.Id, "outbound", now));
                    user.Items[index] = earlier with { Relationships = [.. earlier.Relationships, SameSource(itemId, "inbound", now)] };
                }

                var text = capture.SelectedText ?? capture.OcrText;
                var title = new[] { capture.Title, capture.Url, text?.Length > 80 ? text[..80] : text }
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                var metadata = new Dictionary<string, JsonElement> { ["origin"] = JsonSerializer.SerializeToElement(capture.Origin, IndexJson.Options) };
                user.Items.Insert(0, new BrainItem(
                    itemId, capture.SourceKind, "ready", title, capture.Url, capture.Annotation, null, null, text, null,
                    metadata, relationships, capture.CapturedAt, now, now));
                var accepted = new CaptureAccepted(capture.ClientCaptureId, itemId, "accepted", null, false);
                user.Captures[key] = accepted;
                return Json(accepted);
            }
        });
    }

    private static StubUser Caller(HttpContext context) => (StubUser)context.Items[nameof(StubUser)]!;

    private static IResult Json(object value) => Results.Json(value, IndexJson.Options);

    private static IResult NotFound() => Error(404, "Not found.");

    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\p{L}{4,}").Select(match => match.Value).ToHashSet();

    private static string? SourceApplication(BrainItem item) =>
        item.Metadata.TryGetValue("origin", out var origin) && origin.TryGetProperty("sourceApplication", out var value)
            ? value.GetString()
            : null;

    private static BrainItemRelationship SameSource(Guid relatedItemId, string direction, DateTimeOffset now) =>
        new(Guid.NewGuid(), relatedItemId, "same_source", "capture", direction, null, null, now, now);

    private static async Task SendEventAsync(HttpContext context, string name, object data)
    {
        await context.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, IndexJson.Options)}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }

    private sealed record PremiumRequest(string Email);
    private sealed record FeedbackRequest(string? Body);
    private sealed record UpdateItemRequest(string Title, string Annotation, string Content);
    private sealed record CreateConversationRequest(string? Title, Guid[]? ItemIds);
    private sealed record MessageRequest(string? Content);
    private sealed record UploadRequest(long ByteSize, string Sha256, string ContentType);
}
