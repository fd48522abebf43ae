/*
 * Wraps the Index HTTP API for the Windows client. Each call builds a bearer-authorized request,
 * with an optional JSON body, through CreateRequest and sends it on the one shared HttpClient. It
 * then either only checks the status or reads a JSON reply, and any failed status becomes an
 * IndexApiException carrying the server's message and the status code. Most operations are single
 * round trips. SendMessageAsync instead reads server-sent events until a terminal event, and
 * FlushCaptureAsync can run an initiate, direct upload and complete sequence before posting the
 * capture that points at the uploaded screenshot. The token is passed on every call and never
 * stored.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Index.Windows.Core;

public sealed class IndexApiClient
{
    /// <summary>
    /// Shared by every call; its base address is what lets the relative "/v1/..." paths resolve.
    /// </summary>
    private readonly HttpClient http;

    public IndexApiClient(Uri baseAddress, HttpClient? httpClient = null)
    {
        // A supplied client is reused and has its BaseAddress and Timeout overwritten here, which
        // HttpClient only permits before it has sent its first request.
        http = httpClient ?? new HttpClient();
        http.BaseAddress = baseAddress;
        http.Timeout = TimeSpan.FromSeconds(45);
    }

    public async Task<IReadOnlyList<BrainItem>> ListItemsAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        // The list arrives wrapped as an "items" property and is unwrapped through ItemsResponse.
        using var response = await SendAsync(HttpMethod.Get, "/v1/items", token, null, cancellationToken).ConfigureAwait(false);
        return (await DeserializeAsync<ItemsResponse>(response, cancellationToken).ConfigureAwait(false)).Items;
    }

    public async Task<BrainItem> UpdateItemAsync(
        Guid id,
        string title,
        string annotation,
        string content,
        string token,
        CancellationToken cancellationToken = default)
    {
        // All three fields are sent on every update, whatever the caller changed.
        using var response = await SendAsync(
            HttpMethod.Patch,
            $"/v1/items/{id:D}",
            token,
            new { title, annotation, content },
            cancellationToken).ConfigureAwait(false);
        return (await DeserializeAsync<ItemResponse>(response, cancellationToken).ConfigureAwait(false)).Item;
    }

    public async Task DeleteItemAsync(Guid id, string token, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/v1/items/{id:D}", token, null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BrainConversation>> ListConversationsAsync(string token, CancellationToken cancellationToken = default)
    {
        // The limit is fixed at 100 and no further pages are requested.
        using var response = await SendAsync(HttpMethod.Get, "/v1/conversations?limit=100", token, null, cancellationToken).ConfigureAwait(false);
        return (await DeserializeAsync<ConversationsResponse>(response, cancellationToken).ConfigureAwait(false)).Conversations;
    }

    public async Task<BrainConversation> CreateConversationAsync(string title, string token, CancellationToken cancellationToken = default)
    {
        // New conversations always start with an empty itemIds array.
        using var response = await SendAsync(HttpMethod.Post, "/v1/conversations", token, new { title, itemIds = Array.Empty<Guid>() }, cancellationToken).ConfigureAwait(false);
        return (await DeserializeAsync<ConversationResponse>(response, cancellationToken).ConfigureAwait(false)).Conversation;
    }

    public async Task<BrainConversationDetail> GetConversationAsync(Guid id, string token, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/v1/conversations/{id:D}", token, null, cancellationToken).ConfigureAwait(false);
        // Unlike the other reads, the detail is the response root itself, with no wrapping record.
        return await DeserializeAsync<BrainConversationDetail>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteConversationAsync(Guid id, string token, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/v1/conversations/{id:D}", token, null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task CancelConversationAsync(Guid id, string token, CancellationToken cancellationToken = default)
    {
        // The empty anonymous object makes the POST carry a JSON "{}" body rather than no content.
        using var response = await SendAsync(HttpMethod.Post, $"/v1/conversations/{id:D}/cancel", token, new { }, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// As an async iterator nothing is sent until enumeration starts. Each "event:" line followed
    /// by a "data:" line becomes one yielded event.
    /// </summary>
    public async IAsyncEnumerable<ConversationStreamEvent> SendMessageAsync(
        Guid conversationId,
        string content,
        string token,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A new idempotencyKey is made on every call, so calling again is a new message as far as
        // that key goes.
        using var request = CreateRequest(HttpMethod.Post, $"/v1/conversations/{conversationId:D}/messages", token, new { idempotencyKey = Guid.NewGuid(), content });
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // ResponseHeadersRead returns once headers arrive, so events can be read while the server
        // is still writing; the default option would buffer the whole body first.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        string? eventName = null;
        // The loop ends at end of stream, on cancellation, or after a terminal event.
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) break;
            // Only lines with exactly "event: " or "data: " and one space are recognised; blank
            // separators and any other lines are skipped. For example "event: message.delta" then
            // "data: {...}" yields one event named message.delta.
            if (line.StartsWith("event: ", StringComparison.Ordinal))
            {
                eventName = line[7..];
            }
            else if (line.StartsWith("data: ", StringComparison.Ordinal) && eventName is not null)
            {
                // A data line with no pending event name is dropped. Each data line is parsed
                // alone as one JSON document, and invalid JSON throws JsonException out of the
                // enumeration.
                using var document = JsonDocument.Parse(line[6..]);
                // Clone copies the root so it outlives the document disposed at the end of this
                // block.
                yield return new ConversationStreamEvent(eventName, document.RootElement.Clone());
                if (eventName is "message.completed" or "message.failed") yield break;
                // Resetting means a second data line under the same event name is ignored.
                eventName = null;
            }
        }
    }

    public async Task SubmitFeedbackAsync(string body, Guid deviceId, string appVersion, string token, CancellationToken cancellationToken = default)
    {
        // Platform is always "windows" and surface is an empty object.
        using var response = await SendAsync(HttpMethod.Post, "/v1/feedback", token, new { body, platform = "windows", deviceId, appVersion, surface = new { } }, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAccountAsync(string token, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, "/v1/account", token, null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AccountAccess> GetAccountAccessAsync(
        string token,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // The refresh=1 query is added only when forceRefresh is true.
        using var response = await SendAsync(
            HttpMethod.Get,
            forceRefresh ? "/v1/account/access?refresh=1" : "/v1/account/access",
            token,
            null,
            cancellationToken).ConfigureAwait(false);
        return (await DeserializeAsync<AccountAccessResponse>(response, cancellationToken).ConfigureAwait(false)).Access;
    }

    public async Task<CaptureAccepted> FlushCaptureAsync(
        StagedCapture staged,
        string token,
        CancellationToken cancellationToken = default)
    {
        var capture = staged.Capture;
        // The screenshot is uploaded only when both path and asset id are set; otherwise the
        // staged capture is posted as is.
        if (staged.ScreenshotPath is not null && staged.ScreenshotAssetId is not null)
        {
            var file = new FileInfo(staged.ScreenshotPath);
            // The file is read once here for the hash and again for the upload, so the hash and
            // size match the upload only if the file is unchanged in between.
            var hash = await Sha256Async(staged.ScreenshotPath, cancellationToken).ConfigureAwait(false);
            using var initiateResponse = await SendAsync(HttpMethod.Post, "/v1/uploads/initiate", token, new
            {
                clientCaptureId = capture.ClientCaptureId,
                assetId = staged.ScreenshotAssetId,
                fileName = file.Name,
                contentType = "image/png",
                byteSize = file.Length,
                sha256 = hash
            }, cancellationToken).ConfigureAwait(false);
            var initiated = await DeserializeAsync<UploadInitiateResult>(initiateResponse, cancellationToken).ConfigureAwait(false);
            // Method and URL come from the server's upload plan; a relative URL resolves against
            // the base address.
            using var uploadRequest = new HttpRequestMessage(new HttpMethod(initiated.Upload.Method), initiated.Upload.Url)
            {
                Content = new StreamContent(File.OpenRead(staged.ScreenshotPath))
            };
            foreach (var header in initiated.Upload.Headers)
            {
                // Each header is tried on the request, then on the content (where headers such as
                // Content-Type belong). A header fitting neither aborts with status 502 before
                // anything is uploaded.
                if (!uploadRequest.Headers.TryAddWithoutValidation(header.Key, header.Value)
                    && !uploadRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    throw new IndexApiException("Index returned an invalid upload plan.", 502);
                }
            }
            // The bearer token goes to the upload target only when the plan says Authenticated is
            // true; null or false sends none.
            if (initiated.Upload.Authenticated == true)
            {
                uploadRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            using var uploadResponse = await http.SendAsync(uploadRequest, cancellationToken).ConfigureAwait(false);
            // A failed upload surfaces through EnsureSuccessAsync, and complete is then never
            // called.
            await EnsureSuccessAsync(uploadResponse, cancellationToken).ConfigureAwait(false);

            using var completeResponse = await SendAsync(HttpMethod.Post, $"/v1/uploads/{initiated.UploadId:D}/complete", token, new { }, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(completeResponse, cancellationToken).ConfigureAwait(false);
            // The with expression replaces Assets with exactly one screenshot asset, dropping any
            // assets the staged capture already had.
            capture = capture with
            {
                Assets = [new CaptureAsset(staged.ScreenshotAssetId.Value, initiated.UploadId, file.Name, "image/png", file.Length, hash, "screenshot")]
            };
        }
        // Built directly rather than through SendAsync so the Idempotency-Key header can be added.
        // The key is ClientCaptureId, so flushing the same staged capture again reuses it, though
        // any upload steps run again.
        using var request = CreateRequest(HttpMethod.Post, "/v1/captures", token, capture);
        request.Headers.TryAddWithoutValidation("Idempotency-Key", capture.ClientCaptureId.ToString("D"));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await DeserializeAsync<CaptureAccepted>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        string token,
        object? body,
        CancellationToken cancellationToken)
    {
        // The request is disposed when this method returns; the caller owns and disposes the
        // response.
        using var request = CreateRequest(method, path, token, body);
        return await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, string token, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            // All bodies, anonymous objects included, are serialized with IndexJson.Options.
            request.Content = JsonContent.Create(body, options: IndexJson.Options);
        }
        return request;
    }

    private static async Task<T> DeserializeAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A body that deserializes to null, such as the literal null, throws even though the
        // status was a success.
        return await response.Content.ReadFromJsonAsync<T>(IndexJson.Options, cancellationToken).ConfigureAwait(false)
            ?? throw new IndexApiException("Index returned an empty response.", (int)response.StatusCode);
    }

    /// <summary>
    /// Uses the server's error.message when the body is JSON of that shape, otherwise a generic
    /// message. A body of another shape, such as a non-object root or a string error, makes the
    /// JSON calls throw InvalidOperationException, which also falls back to the generic message.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Success returns without reading the body, leaving it for the caller.
        if (response.IsSuccessStatusCode) return;
        var message = "Index could not complete the request.";
        try
        {
            // The whole error body is read as text; a body that is not JSON throws JsonException
            // and keeps the generic message.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var value))
            {
                // A JSON null message also keeps the generic text.
                message = value.GetString() ?? message;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
        }
        // Reached for every non-success status, carrying the numeric code, for example 404.
        throw new IndexApiException(message, (int)response.StatusCode);
    }

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Gives 64 lower-case hex characters, the form sent as sha256 in the initiate call and the
        // capture asset.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Envelope records that unwrap the single named property the server wraps these replies in.
    /// </summary>
    private sealed record ItemsResponse(IReadOnlyList<BrainItem> Items);
    private sealed record ItemResponse(BrainItem Item);
    private sealed record ConversationsResponse(IReadOnlyList<BrainConversation> Conversations);
    private sealed record ConversationResponse(BrainConversation Conversation);
}
