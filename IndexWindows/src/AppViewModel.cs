/*
 * Runs the signed-in desktop experience. It restores or creates an auth session and checks whether
 * the account has an active subscription. Only after that check passes does it load saved items
 * and conversations, upload queued captures and stream chat replies. Every API call that needs a
 * token gets it from AccessTokenAsync, which refreshes the session one caller at a time and signs
 * out when the refresh fails. Captures are written to a local outbox first, then uploaded by
 * FlushOutboxAsync, either on demand or every 20 seconds from a loop run on the UI dispatcher.
 * Several catch blocks pass a 402 from the API to HandlePremiumRequired, and Dispose cancels the
 * lifetime token that most awaits share.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using Index.Windows.Core;

namespace Index.Windows;

/// <summary>
/// Methods change the bound ObservableCollections and properties directly, with no marshalling. The
/// background loop therefore runs each flush through the dispatcher, so that flushes touch bound
/// state on the same thread as the other calls.
/// </summary>
internal sealed class AppViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Used only by RunBackgroundFlushAsync, to run each timed flush on the dispatcher thread.
    /// </summary>
    private readonly Dispatcher dispatcher;
    private readonly CredentialSessionStore sessionStore = new();
    private readonly SupabaseAuthClient auth = new(
        IndexEnvironment.SupabaseUrl,
        "<supabase-publishable-key>");
    private readonly IndexApiClient api = new(IndexEnvironment.ApiBaseUrl);
    private readonly OutboxStore outbox = new(IndexEnvironment.OutboxDirectory);
    /// <summary>
    /// Serialises token reads and refreshes. Two callers never refresh at the same moment, and a
    /// caller that waited sees the session the first one already refreshed.
    /// </summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);
    /// <summary>
    /// Lets only one flush walk the outbox at a time, so overlapping flushes do not upload the same
    /// pending capture twice.
    /// </summary>
    private readonly SemaphoreSlim flushGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose. Its token is passed to most awaits and is linked into
    /// chatCancellation, and both gates skip their release once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    private SupabaseSession? session;
    /// <summary>
    /// Holds the code verifier from BeginOAuthAsync until the browser calls back. While it is null,
    /// HandleAuthCallbackAsync rejects any code it receives.
    /// </summary>
    private OAuthRequest? pendingOAuth;
    /// <summary>
    /// Non-null only while SendMessageAsync runs. StopChatAsync, HandlePremiumRequired and Dispose
    /// cancel it to end the stream.
    /// </summary>
    private CancellationTokenSource? chatCancellation;
    /// <summary>
    /// InitializeAsync assigns this directly. The later sign-in and access-check paths use ??= so
    /// that they start a loop only when none exists yet.
    /// </summary>
    private Task? backgroundFlush;
    private bool isAuthenticated;
    /// <summary>
    /// Starts as Checking, so a restored session shows the checking gate until
    /// VerifyAccountAccessAsync decides.
    /// </summary>
    private AccountAccessState accountAccessState = AccountAccessState.Checking;
    private bool isAuthenticating;
    private bool isRefreshing;
    private bool isChatGenerating;
    private bool isSubmittingFeedback;
    private string authError = string.Empty;
    private string authNotice = string.Empty;
    private string statusMessage = "Starting Index…";
    private string toastMessage = string.Empty;
    private string question = string.Empty;
    private string feedbackMessage = string.Empty;
    private string feedbackStatus = string.Empty;
    private BrainConversation? selectedConversation;
    private BrainItem? selectedItem;
    private string editTitle = string.Empty;
    private string editAnnotation = string.Empty;
    private string editContent = string.Empty;
    /// <summary>
    /// While true, setting SelectedConversation does not fetch its messages. It is set around
    /// selection changes the code makes itself.
    /// </summary>
    private bool suppressConversationLoad;

    public AppViewModel(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        DeviceId = IndexEnvironment.DeviceId;
    }

    public ObservableCollection<BrainItem> Items { get; } = [];
    public ObservableCollection<BrainConversation> Conversations { get; } = [];
    public ObservableCollection<ChatLineViewModel> ChatMessages { get; } = [];
    public ObservableCollection<RelationshipViewModel> SelectedRelationships { get; } = [];
    public Guid DeviceId { get; }
    public OutboxStore Outbox => outbox;

    /// <summary>
    /// The derived access properties depend on this value, so they are re-announced whenever it
    /// changes.
    /// </summary>
    public bool IsAuthenticated
    {
        get => isAuthenticated;
        private set
        {
            if (!Set(ref isAuthenticated, value)) return;
            NotifyAccessProperties();
        }
    }

    public AccountAccessState AccountAccessState
    {
        get => accountAccessState;
        private set
        {
            if (!Set(ref accountAccessState, value)) return;
            NotifyAccessProperties();
        }
    }

    /// <summary>
    /// Nearly every server operation returns early unless this is true, and it needs both a session
    /// and an Active state. ShowAccessGate covers a signed-in account in any other state: Checking,
    /// Inactive or Unavailable.
    /// </summary>
    public bool CanUseIndex => IsAuthenticated && AccountAccessState == AccountAccessState.Active;
    public bool ShowAccessGate => IsAuthenticated && !CanUseIndex;
    public bool IsCheckingAccess => AccountAccessState == AccountAccessState.Checking;
    public bool IsPremiumRequired => AccountAccessState == AccountAccessState.Inactive;
    public bool IsAccessUnavailable => AccountAccessState == AccountAccessState.Unavailable;
    /// <summary>
    /// Unavailable has no branch of its own and falls through to the last text.
    /// </summary>
    public string AccessTitle => IsCheckingAccess
        ? "Checking Index Pro…"
        : IsPremiumRequired ? "Index Pro required" : "We couldn’t verify access";
    public string AccessMessage => IsCheckingAccess
        ? "One moment while we confirm your subscription."
        : IsPremiumRequired
            ? "Choose a plan on plans.example, then return here and check again."
            : "Your account is signed in, but subscription verification is temporarily unavailable.";

    public bool IsAuthenticating
    {
        get => isAuthenticating;
        private set => Set(ref isAuthenticating, value);
    }

    public bool IsRefreshing
    {
        get => isRefreshing;
        private set => Set(ref isRefreshing, value);
    }

    public bool IsChatGenerating
    {
        get => isChatGenerating;
        private set => Set(ref isChatGenerating, value);
    }

    public bool IsSubmittingFeedback
    {
        get => isSubmittingFeedback;
        private set => Set(ref isSubmittingFeedback, value);
    }

    public string AuthError
    {
        get => authError;
        private set => Set(ref authError, value);
    }

    public string AuthNotice
    {
        get => authNotice;
        private set => Set(ref authNotice, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public string ToastMessage
    {
        get => toastMessage;
        private set => Set(ref toastMessage, value);
    }

    public string Question
    {
        get => question;
        set => Set(ref question, value);
    }

    public string FeedbackMessage
    {
        get => feedbackMessage;
        set => Set(ref feedbackMessage, value);
    }

    public string FeedbackStatus
    {
        get => feedbackStatus;
        private set => Set(ref feedbackStatus, value);
    }

    /// <summary>
    /// Choosing a non-null conversation starts a load that is not awaited. LoadConversationAsync
    /// catches its own API and network errors and shows a toast.
    /// </summary>
    public BrainConversation? SelectedConversation
    {
        get => selectedConversation;
        set
        {
            if (!Set(ref selectedConversation, value)) return;
            if (suppressConversationLoad || value is null) return;
            _ = LoadConversationAsync(value.Id);
        }
    }

    /// <summary>
    /// Setting the same item again does nothing, so the edit buffers keep unsaved text. For a new
    /// item, the content buffer prefers UserContent, then NormalizedMarkdown, then ExtractedText.
    /// </summary>
    public BrainItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            if (!Set(ref selectedItem, value)) return;
            EditTitle = value?.Title ?? string.Empty;
            EditAnnotation = value?.Annotation ?? string.Empty;
            EditContent = value?.UserContent
                ?? value?.NormalizedMarkdown ?? value?.ExtractedText ?? string.Empty;
            RebuildSelectedRelationships();
        }
    }

    public string EditTitle
    {
        get => editTitle;
        set => Set(ref editTitle, value);
    }

    public string EditAnnotation
    {
        get => editAnnotation;
        set => Set(ref editAnnotation, value);
    }

    public string EditContent
    {
        get => editContent;
        set => Set(ref editContent, value);
    }

    /// <summary>
    /// These computed values raise no change events of their own. Code that changes session or
    /// Items must call OnPropertyChanged for them.
    /// </summary>
    public string AccountLabel => session?.User.Email ?? "Index account";
    /// <summary>
    /// For example, 0 items shows "0 saved items", 1 shows "1 saved item" and 3 shows "3 saved
    /// items".
    /// </summary>
    public string SavedCountText => Items.Count == 1 ? "1 saved item" : $"{Items.Count} saved items";
    public string ChatSubtitle => IsChatGenerating
        ? "Thinking across your saved context…"
        : Items.Count > 0
            ? $"Grounded in {Items.Count} saved {(Items.Count == 1 ? "source" : "sources")}"
            : "Save something, then ask anything about it";

    /// <summary>
    /// A stored session that fails to load with InvalidOperationException is treated as signed out.
    /// Access is verified before refreshing and flushing, because both return early unless
    /// CanUseIndex is true.
    /// </summary>
    public async Task InitializeAsync()
    {
        try { session = sessionStore.Load(); }
        catch (InvalidOperationException) { session = null; }
        IsAuthenticated = session is not null;
        OnPropertyChanged(nameof(AccountLabel));

        if (session is null)
        {
            StatusMessage = "Sign in to start capturing";
            return;
        }
        await VerifyAccountAccessAsync(forceRefresh: true);
        if (!CanUseIndex) return;
        await RefreshAsync();
        await FlushOutboxAsync();
        backgroundFlush = RunBackgroundFlushAsync(lifetime.Token);
    }

    public Task SignInWithGoogleAsync() => BeginOAuthAsync("google");
    public Task SignInWithAppleAsync() => BeginOAuthAsync("apple");

    /// <summary>
    /// Signs in, or creates the account. A sign-up that returns no session still needs its email
    /// confirmed, so the user is asked to confirm and then sign in.
    /// </summary>
    public async Task AuthenticateWithEmailAsync(string email, string password, bool createAccount)
    {
        // The guard stops a second submit while one is in flight. AuthNotice is cleared even when
        // the email is then rejected.
        if (IsAuthenticating) return;
        AuthNotice = string.Empty;
        string? normalizedEmail = NormalizeEmail(email);
        if (normalizedEmail is null)
        {
            AuthError = "Enter a valid email address.";
            return;
        }
        IsAuthenticating = true;
        AuthError = string.Empty;
        try
        {
            SupabaseSession? authenticatedSession = createAccount
                ? await auth.SignUpWithPasswordAsync(normalizedEmail, password, IndexEnvironment.OAuthCallbackUrl, lifetime.Token)
                : await auth.SignInWithPasswordAsync(normalizedEmail, password, lifetime.Token);
            if (authenticatedSession is not null) await CompleteAuthenticationAsync(authenticatedSession);
            else AuthNotice = "Check your email to confirm your account, then sign in.";
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException or JsonException)
        {
            AuthError = createAccount
                ? "Account creation did not complete. Please try again."
                : "Sign in did not complete. Check your email and password.";
        }
        finally { IsAuthenticating = false; }
    }

    /// <summary>
    /// Ignores any URI whose scheme, host or path differs from the callback URL. Scheme and host
    /// are compared ignoring case, and the path must match exactly.
    /// </summary>
    public async Task HandleAuthCallbackAsync(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, IndexEnvironment.OAuthCallbackUrl.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, IndexEnvironment.OAuthCallbackUrl.Host, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.AbsolutePath, IndexEnvironment.OAuthCallbackUrl.AbsolutePath, StringComparison.Ordinal))
        { return; }

        Dictionary<string, string> query = ParseQuery(uri.Query);
        // A provider error ends the pending sign-in, and error_description is preferred over error
        // when both are present.
        if (query.TryGetValue("error_description", out string? description) || query.TryGetValue("error", out description))
        {
            AuthError = description;
            IsAuthenticating = false;
            return;
        }

        // A callback with no pending request is rejected. That covers a code arriving after an
        // earlier exchange already cleared pendingOAuth.
        if (pendingOAuth is null || !query.TryGetValue("code", out string? code))
        {
            AuthError = "That sign-in response could not be verified. Please try again.";
            IsAuthenticating = false;
            return;
        }

        try
        {
            // The exchange is not tied to lifetime, so Dispose does not cancel it.
            SupabaseSession authenticatedSession = await auth.ExchangeCodeAsync(
                code,
                pendingOAuth.CodeVerifier,
                CancellationToken.None);
            // Cleared only after a successful exchange. A failed exchange leaves the verifier in
            // place.
            pendingOAuth = null;
            await CompleteAuthenticationAsync(authenticatedSession);
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException or InvalidOperationException or JsonException)
        {
            IsAuthenticating = false;
            AuthError = "Sign in did not complete. Please try again.";
        }
    }

    /// <summary>
    /// Skipped unless access is Active, and while another refresh runs. Items and conversations are
    /// fetched in parallel with one token.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!CanUseIndex || IsRefreshing) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        IsRefreshing = true;
        try
        {
            Task<IReadOnlyList<BrainItem>> itemTask = api.ListItemsAsync(token, lifetime.Token);
            Task<IReadOnlyList<BrainConversation>> conversationTask =
                api.ListConversationsAsync(token, lifetime.Token);
            // If either request fails, control jumps to the catch before any collection is
            // replaced, so the old lists stay on screen.
            await Task.WhenAll(itemTask, conversationTask);
            // Taken first: replacing Items clears the list's selection, which is bound to SelectedItem.
            Guid? selectedItemId = SelectedItem?.Id;
            ReplaceCollection(Items, itemTask.Result);
            // Restoring the conversation selection must not reload its messages, so loading is
            // suppressed around the replacement.
            suppressConversationLoad = true;
            Guid? selectedId = SelectedConversation?.Id;
            ReplaceCollection(Conversations, conversationTask.Result);
            // When nothing was selected, the current value is kept. When the old conversation is
            // not in the new list, the selection becomes null.
            SelectedConversation = selectedId is null
                ? SelectedConversation
                : Conversations.FirstOrDefault(value => value.Id == selectedId);
            suppressConversationLoad = false;
            // The item selection is restored by id against the new list. An id that no longer
            // exists leaves nothing selected.
            if (selectedItemId is not null)
                SelectedItem = Items.FirstOrDefault(value => value.Id == selectedItemId);
            StatusMessage = "Index is ready";
            OnPropertyChanged(nameof(SavedCountText));
            OnPropertyChanged(nameof(ChatSubtitle));
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException or TaskCanceledException)
        {
            // A 402 switches to the access gate. Other failures keep the old data and mark the app
            // offline.
            if (!HandlePremiumRequired(error))
                StatusMessage = "Working offline";
        }
        finally { IsRefreshing = false; }
    }

    /// <summary>
    /// The capture is written to the outbox before any upload, so it survives a failed flush.
    /// UploadedAndRefreshed means the flush reported success, which also happens when nothing was
    /// left to upload.
    /// </summary>
    public async Task<CaptureSaveState> EnqueueCaptureAsync(
        StagedCapture staged,
        bool flushImmediately)
    {
        if (!CanUseIndex)
        {
            ShowToast("Index Pro is required to save captures");
            return CaptureSaveState.Failed;
        }
        try
        {
            await outbox.EnqueueAsync(staged, lifetime.Token);
            ShowToast("Saved locally");
            if (flushImmediately)
                return await FlushOutboxAsync()
                    ? CaptureSaveState.UploadedAndRefreshed
                    : CaptureSaveState.SavedLocally;
            return CaptureSaveState.SavedLocally;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            ShowToast("Could not save this capture");
            return CaptureSaveState.Failed;
        }
    }

    /// <summary>
    /// Polls the outbox up to 100 times at 100 ms, about 10 seconds, for the capture to appear. For
    /// example, if it appears on the third read, the update runs after roughly 200 ms. A capture
    /// that was already uploaded and removed also reads as null, so that case also ends in Failed
    /// after the full wait.
    /// </summary>
    public async Task<CaptureSaveState> UpdateQueuedCaptureAsync(Guid id, string annotation)
    {
        if (!CanUseIndex) return CaptureSaveState.Failed;
        for (int attempt = 0; attempt < 100; attempt++)
        {
            if (await outbox.ReadAsync(id, lifetime.Token) is not null)
            {
                // A flush can upload and remove the capture between the read and the update.
                try { await outbox.UpdateAnnotationAsync(id, annotation, lifetime.Token); }
                catch (FileNotFoundException) { return CaptureSaveState.Failed; }
                return await FlushOutboxAsync()
                    ? CaptureSaveState.UploadedAndRefreshed
                    : CaptureSaveState.SavedLocally;
            }
            // On Dispose this delay throws OperationCanceledException to the caller.
            await Task.Delay(100, lifetime.Token);
        }
        return CaptureSaveState.Failed;
    }

    public async Task DismissComposerAsync()
    {
        if (CanUseIndex) await FlushOutboxAsync();
    }

    /// <summary>
    /// Returns true only when every pending capture uploaded, including when the queue was empty.
    /// It returns false when access is missing, when there is no token, or at the first failure. A
    /// failure leaves that capture and the ones after it queued for the next flush.
    /// </summary>
    public async Task<bool> FlushOutboxAsync()
    {
        if (!CanUseIndex) return false;
        await flushGate.WaitAsync(lifetime.Token);
        try
        {
            string? token = await AccessTokenAsync();
            if (token is null) return false;
            bool flushedAny = false;
            foreach (StagedCapture capture in await outbox.PendingAsync(lifetime.Token))
            {
                try
                {
                    await api.FlushCaptureAsync(capture, token, lifetime.Token);
                    // Removal happens only after a successful upload. If removal throws an
                    // IOException, the capture stays queued and the flush reports false.
                    await outbox.RemoveAsync(capture.Capture.ClientCaptureId);
                    flushedAny = true;
                }
                catch (Exception error) when (error is IndexApiException or HttpRequestException or IOException or TaskCanceledException)
                {
                    if (!HandlePremiumRequired(error))
                    {
                        StatusMessage = "Saved locally — sync pending";
                        ShowToast("Saved locally — will retry");
                    }
                    // Returning here still runs the finally block, which releases the gate.
                    return false;
                }
            }
            if (flushedAny)
            {
                ShowToast("Added to Index");
                // RefreshAsync does not take flushGate, so calling it while holding the gate
                // cannot deadlock.
                await RefreshAsync();
            }
            return true;
        }
        // After Dispose the gate is gone and every waiter has stopped with cancellation.
        finally { if (!lifetime.IsCancellationRequested) flushGate.Release(); }
    }

    /// <summary>
    /// A null selection never triggers a load, so this only clears the local chat.
    /// </summary>
    public void StartNewConversation()
    {
        SelectedConversation = null;
        ChatMessages.Clear();
        Question = string.Empty;
    }

    /// <summary>
    /// Adds the user line and an empty assistant line at once, then fills the assistant line from
    /// the stream. A conversation is created first when none is selected.
    /// </summary>
    public async Task SendMessageAsync()
    {
        string prompt = Question.Trim();
        if (string.IsNullOrWhiteSpace(prompt) || IsChatGenerating) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        Question = string.Empty;
        IsChatGenerating = true;
        OnPropertyChanged(nameof(ChatSubtitle));
        int sequenceBase = ChatMessages.Count == 0 ? 0 : ChatMessages.Max(value => value.Sequence) + 1;
        ChatMessages.Add(new ChatLineViewModel("user", prompt, "completed", sequenceBase));
        ChatLineViewModel assistant = new("assistant", string.Empty, "generating", sequenceBase + 1);
        ChatMessages.Add(assistant);
        // Linked to lifetime, so either StopChatAsync or Dispose ends the stream.
        chatCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            // A new conversation is titled with the prompt, cut to its first 80 characters.
            if (SelectedConversation is null)
            {
                BrainConversation created = await api.CreateConversationAsync(
                    prompt.Length > 80 ? prompt[..80] : prompt,
                    token,
                    chatCancellation.Token);
                Conversations.Insert(0, created);
                // Keeps the setter from starting a load over the two lines just added for this
                // exchange.
                suppressConversationLoad = true;
                SelectedConversation = created;
                suppressConversationLoad = false;
            }

            // Events are handled by name, and names not listed below are ignored.
            await foreach (ConversationStreamEvent streamEvent in api.SendMessageAsync(
                SelectedConversation!.Id, prompt, token, chatCancellation.Token))
            {
                if (streamEvent.Name == "text.delta"
                    && streamEvent.Data.TryGetProperty("text", out JsonElement delta))
                {
                    assistant.Content += delta.GetString() ?? string.Empty;
                }
                else if (streamEvent.Name == "citation.added")
                {
                    string? itemValue = streamEvent.Data.TryGetProperty("itemId", out JsonElement item)
                        ? item.GetString() : null;
                    // When itemId is missing or is not a GUID, the citation gets a null id and the
                    // title "Saved source".
                    string? title = Guid.TryParse(itemValue, out Guid parsed)
                        ? Items.FirstOrDefault(value => value.Id == parsed)?.Title : null;
                    assistant.Citations.Add(new CitationViewModel(
                        Guid.TryParse(itemValue, out parsed) ? parsed : null,
                        title ?? "Saved source"));
                }
                else if (streamEvent.Name == "memory.created")
                {
                    ShowToast("Saved to your brain");
                }
                else if (streamEvent.Name == "message.failed")
                {
                    // Any partial text already streamed is kept, and the fallback text is used
                    // only when nothing arrived.
                    assistant.Status = "failed";
                    if (string.IsNullOrWhiteSpace(assistant.Content))
                        assistant.Content = "Index couldn’t complete that response. Please try again.";
                }
                else if (streamEvent.Name == "message.completed")
                    assistant.Status = "completed";
            }
            // Refreshes after the stream so the conversation list and saved items reflect the
            // exchange.
            await RefreshAsync();
        }
        catch (OperationCanceledException) { assistant.Status = "cancelled"; }
        catch (Exception error) when (error is IndexApiException or HttpRequestException or JsonException)
        {
            assistant.Status = "failed";
            // After a 402, HandlePremiumRequired has already shown its own message, so no fallback
            // text is written.
            if (!HandlePremiumRequired(error) && string.IsNullOrWhiteSpace(assistant.Content))
                assistant.Content = "Index couldn’t complete that response. Check your connection and try again.";
        }
        finally
        {
            // Clearing the field after disposal keeps StopChatAsync and Dispose from cancelling a
            // disposed source.
            chatCancellation?.Dispose();
            chatCancellation = null;
            IsChatGenerating = false;
            OnPropertyChanged(nameof(ChatSubtitle));
        }
    }

    public async Task StopChatAsync()
    {
        // The local stream is cancelled first. The server is then asked to stop, and only
        // IndexApiException and network errors from that call are ignored.
        chatCancellation?.Cancel();
        string? token = await AccessTokenAsync();
        // With no conversation selected there is nothing to cancel on the server, so only the
        // local stream stops.
        if (token is not null && SelectedConversation is not null)
        {
            try { await api.CancelConversationAsync(SelectedConversation.Id, token, lifetime.Token); }
            catch (Exception error) when (error is IndexApiException or HttpRequestException) { }
        }
    }

    public async Task DeleteSelectedConversationAsync()
    {
        // Captured before the awaits because the selection can change during the calls.
        if (SelectedConversation is not BrainConversation conversation) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        // Local state changes only after the server delete returns. An exception from it reaches
        // the caller with the list unchanged.
        await api.DeleteConversationAsync(conversation.Id, token, lifetime.Token);
        Conversations.Remove(conversation);
        StartNewConversation();
        ShowToast("Chat deleted");
    }

    public async Task SaveSelectedItemAsync()
    {
        // A blank title stops the save. The title is trimmed, while annotation and content are
        // sent exactly as typed.
        if (SelectedItem is not BrainItem item || string.IsNullOrWhiteSpace(EditTitle)) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        try
        {
            BrainItem updated = await api.UpdateItemAsync(
                item.Id, EditTitle.Trim(), EditAnnotation, EditContent, token, lifetime.Token);
            // Replaced in place to keep list position. If the item is no longer in Items, only the
            // selection updates, and only while the user has not picked another item meanwhile.
            bool stillSelected = SelectedItem == item;
            int index = Items.IndexOf(item);
            if (index >= 0) Items[index] = updated;
            if (stillSelected) SelectedItem = updated;
            ShowToast("Saved changes");
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException)
        {
            if (!HandlePremiumRequired(error)) ShowToast("Could not save changes");
        }
    }

    public async Task DeleteSelectedItemAsync()
    {
        if (SelectedItem is null) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        // Read after the token await, so it is whatever item is selected at that moment.
        BrainItem item = SelectedItem;
        try
        {
            await api.DeleteItemAsync(item.Id, token, lifetime.Token);
            Items.Remove(item);
            SelectedItem = null;
            OnPropertyChanged(nameof(SavedCountText));
            OnPropertyChanged(nameof(ChatSubtitle));
            ShowToast("Deleted from Index");
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException)
        {
            if (!HandlePremiumRequired(error)) ShowToast("Could not delete this item");
        }
    }

    /// <summary>
    /// The message is sent with the device id and app version. A 402 here is reported as a general
    /// failure, not routed to HandlePremiumRequired.
    /// </summary>
    public async Task SubmitFeedbackAsync()
    {
        string message = FeedbackMessage.Trim();
        if (string.IsNullOrWhiteSpace(message) || IsSubmittingFeedback) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;

        IsSubmittingFeedback = true;
        FeedbackStatus = string.Empty;
        try
        {
            await api.SubmitFeedbackAsync(
                message,
                DeviceId,
                IndexEnvironment.AppVersion,
                token,
                lifetime.Token);
            FeedbackMessage = string.Empty;
            FeedbackStatus = "Thank you — your feedback was sent.";
            ShowToast("Feedback sent");
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException)
        {
            FeedbackStatus = "Could not send feedback. Please try again.";
        }
        finally { IsSubmittingFeedback = false; }
    }

    /// <summary>
    /// Removes the stored session and clears every bound list. Queued captures stay in the outbox.
    /// The background loop keeps ticking, but its flushes return false while CanUseIndex is false.
    /// </summary>
    public void SignOut()
    {
        sessionStore.Delete();
        session = null;
        // Access is reset before IsAuthenticated changes, so the gate never briefly shows a stale
        // Active state.
        AccountAccessState = AccountAccessState.Checking;
        IsAuthenticated = false;
        AuthError = string.Empty;
        AuthNotice = string.Empty;
        Items.Clear();
        Conversations.Clear();
        ChatMessages.Clear();
        SelectedItem = null;
        SelectedConversation = null;
        StatusMessage = "Sign in to start capturing";
        OnPropertyChanged(nameof(AccountLabel));
    }

    public async Task DeleteAccountAsync()
    {
        // The local session is cleared only after the server deletion succeeds, and errors from
        // that call reach the caller.
        string? token = await AccessTokenAsync();
        if (token is null) return;
        await api.DeleteAccountAsync(token, lifetime.Token);
        SignOut();
    }

    public void OpenProductPage() => OpenUri(IndexEnvironment.ProductUrl);
    public void OpenPrivacy() => OpenUri(IndexEnvironment.PrivacyUrl);
    public void OpenTerms() => OpenUri(IndexEnvironment.TermsUrl);
    public void OpenFeedbackText() => OpenUri(new Uri("sms:+15555550100"));

    public void OpenSelectedOriginal()
    {
        // Only http and https links are opened. Any other scheme, or an unparsable link, is
        // ignored.
        if (Uri.TryCreate(SelectedItem?.CanonicalUrl, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            OpenUri(uri);
    }

    /// <summary>
    /// An id not in Items clears the selection.
    /// </summary>
    public void SelectItem(Guid id) => SelectedItem = Items.FirstOrDefault(value => value.Id == id);

    public void ShowQuickCaptureFailure()
    {
        StatusMessage = "Quick Capture unavailable";
        ShowToast("Quick Capture could not start");
    }

    /// <summary>
    /// Opens the system browser and returns. IsAuthenticating stays true until
    /// HandleAuthCallbackAsync finishes the flow or the browser fails to open.
    /// </summary>
    private async Task BeginOAuthAsync(string provider)
    {
        if (IsAuthenticating) return;
        IsAuthenticating = true;
        AuthError = string.Empty;
        AuthNotice = string.Empty;
        // Each call replaces the previous request, so only the latest verifier is used for an
        // exchange.
        pendingOAuth = auth.CreateOAuthRequest(provider, IndexEnvironment.OAuthCallbackUrl);
        try
        {
            Process.Start(new ProcessStartInfo(pendingOAuth.AuthorizationUri.ToString())
            { UseShellExecute = true });
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            IsAuthenticating = false;
            AuthError = "Index could not open your browser.";
        }
        // The method has no real asynchronous work and completes here.
        await Task.CompletedTask;
    }

    /// <summary>
    /// The session is saved before access is checked, so an account without an active subscription
    /// still stays signed in across restarts. The steps after saving match InitializeAsync.
    /// </summary>
    private async Task CompleteAuthenticationAsync(SupabaseSession authenticatedSession)
    {
        session = authenticatedSession;
        sessionStore.Save(authenticatedSession);
        IsAuthenticated = true;
        IsAuthenticating = false;
        AuthError = string.Empty;
        AuthNotice = string.Empty;
        OnPropertyChanged(nameof(AccountLabel));
        ShowToast("Signed in to Index");
        await VerifyAccountAccessAsync(forceRefresh: true);
        if (!CanUseIndex) return;
        await RefreshAsync();
        await FlushOutboxAsync();
        backgroundFlush ??= RunBackgroundFlushAsync(lifetime.Token);
    }

    /// <summary>
    /// A signed-in user can run the access check again. The success toast and data load happen only
    /// when access turns Active.
    /// </summary>
    public async Task CheckAccountAccessAsync()
    {
        await VerifyAccountAccessAsync(forceRefresh: true);
        if (!CanUseIndex) return;
        ShowToast("Index Pro is active");
        await RefreshAsync();
        await FlushOutboxAsync();
        backgroundFlush ??= RunBackgroundFlushAsync(lifetime.Token);
    }

    /// <summary>
    /// Sets Checking before the request so the gate shows progress. A null token means the refresh
    /// failed and SignOut already reset the state. Network and parse failures become Unavailable,
    /// which is kept apart from a confirmed Inactive.
    /// </summary>
    private async Task VerifyAccountAccessAsync(bool forceRefresh)
    {
        if (!IsAuthenticated)
        {
            AccountAccessState = AccountAccessState.Checking;
            return;
        }
        AccountAccessState = AccountAccessState.Checking;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        try
        {
            AccountAccess access = await api.GetAccountAccessAsync(token, forceRefresh, lifetime.Token);
            AccountAccessState = access.IsPremium
                ? AccountAccessState.Active
                : AccountAccessState.Inactive;
            StatusMessage = access.IsPremium ? "Index is ready" : "Index Pro required";
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException
            or TaskCanceledException or JsonException)
        {
            AccountAccessState = AccountAccessState.Unavailable;
            StatusMessage = "Subscription verification unavailable";
        }
    }

    private static string? NormalizeEmail(string value)
    {
        string email = value.Trim().ToLowerInvariant();
        if (email.Length is < 3 or > 254 || email.Any(char.IsWhiteSpace)) return null;
        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at >= email.Length - 3) return null;
        string domain = email[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.')
            ? email : null;
    }

    /// <summary>
    /// Skipped while a reply streams. The result is dropped if another conversation was selected
    /// during the request. Messages are sorted by Sequence and citations by Ordinal, with titles
    /// looked up in the current Items.
    /// </summary>
    private async Task LoadConversationAsync(Guid id)
    {
        if (IsChatGenerating) return;
        string? token = await AccessTokenAsync();
        if (token is null) return;
        try
        {
            BrainConversationDetail detail = await api.GetConversationAsync(id, token, lifetime.Token);
            if (SelectedConversation?.Id != id) return;
            ChatMessages.Clear();
            foreach (BrainChatMessage message in detail.Messages.OrderBy(value => value.Sequence))
            {
                var line = new ChatLineViewModel(message.Role, message.Content, message.Status, message.Sequence);
                foreach (var citation in message.Citations.OrderBy(value => value.Ordinal))
                    line.Citations.Add(new CitationViewModel(
                        citation.ItemId,
                        Items.FirstOrDefault(value => value.Id == citation.ItemId)?.Title
                        ?? "Saved source"));
                ChatMessages.Add(line);
            }
        }
        catch (Exception error) when (error is IndexApiException or HttpRequestException) { ShowToast("Could not load this chat"); }
    }

    /// <summary>
    /// Returns null when signed out or when a needed refresh fails. A refreshed session is saved
    /// before its token is returned.
    /// </summary>
    private async Task<string?> AccessTokenAsync()
    {
        await sessionGate.WaitAsync(lifetime.Token);
        try
        {
            if (session is null) return null;
            if (session.NeedsRefresh(DateTimeOffset.UtcNow))
            {
                try
                {
                    session = await auth.RefreshAsync(session.RefreshToken, lifetime.Token);
                    sessionStore.Save(session);
                }
                catch (Exception error) when (error is IndexApiException or HttpRequestException or JsonException)
                {
                    // SignOut clears AuthError, so the expiry message must be set after it.
                    SignOut();
                    AuthError = "Your session expired. Please sign in again.";
                    return null;
                }
            }
            return session.AccessToken;
        }
        finally { if (!lifetime.IsCancellationRequested) sessionGate.Release(); }
    }

    /// <summary>
    /// Ticks every 20 seconds until the token is cancelled, and cancellation ends the loop quietly.
    /// </summary>
    private async Task RunBackgroundFlushAsync(CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await await dispatcher.InvokeAsync(FlushOutboxAsync);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Each toast clears itself after 2.5 seconds unless another replaced it. For example, A shown
    /// at 0 s and B at 1 s: A's timer at 2.5 s sees B and leaves it, and B clears at 3.5 s.
    /// </summary>
    private void ShowToast(string message)
    {
        ToastMessage = message;
        _ = ClearToastAsync(message);
    }

    private async Task ClearToastAsync(string expected)
    {
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        if (ToastMessage == expected) ToastMessage = string.Empty;
    }

    /// <summary>
    /// Splits on '&amp;' and the first '='. Values get '+' turned into spaces before unescaping,
    /// and keys do not. A repeated key keeps its last value. For example, "?code=a%2Bb&amp;x" gives
    /// code = "a+b" and x = "".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1
                ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Clears the collection, then adds items one at a time, raising a reset followed by one add
    /// event per item.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> collection, IEnumerable<T> values)
    {
        collection.Clear();
        foreach (T value in values) collection.Add(value);
    }

    /// <summary>
    /// Relationships to items not in Items are skipped. Underscores in the type become spaces. For
    /// a type such as "part_of", an inbound link shows "Links here · part of" and any other
    /// direction shows "Part Of".
    /// </summary>
    private void RebuildSelectedRelationships()
    {
        SelectedRelationships.Clear();
        if (SelectedItem is null) return;
        foreach (BrainItemRelationship relationship in SelectedItem.Relationships)
        {
            BrainItem? related = Items.FirstOrDefault(value => value.Id == relationship.RelatedItemId);
            if (related is null) continue;
            string relation = relationship.Type.Replace('_', ' ');
            string subtitle = relationship.Direction == "inbound"
                ? $"Links here · {relation}"
                : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(relation);
            SelectedRelationships.Add(new RelationshipViewModel(related.Id, related.Title, subtitle));
        }
    }

    private void OpenUri(Uri uri)
    {
        // With no handler for the link, the shell raises a Win32 error.
        try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch (Win32Exception) { ShowToast("Index could not open that link"); }
    }

    /// <summary>
    /// Every property derived from the authentication or access state must be listed here, or
    /// bindings to it go stale.
    /// </summary>
    private void NotifyAccessProperties()
    {
        OnPropertyChanged(nameof(CanUseIndex));
        OnPropertyChanged(nameof(ShowAccessGate));
        OnPropertyChanged(nameof(IsCheckingAccess));
        OnPropertyChanged(nameof(IsPremiumRequired));
        OnPropertyChanged(nameof(IsAccessUnavailable));
        OnPropertyChanged(nameof(AccessTitle));
        OnPropertyChanged(nameof(AccessMessage));
    }

    /// <summary>
    /// Handles only an IndexApiException with status 402. Setting Inactive turns CanUseIndex off
    /// and shows the gate, and any streaming reply is cancelled. Returning true tells the caller to
    /// skip its own error message.
    /// </summary>
    private bool HandlePremiumRequired(Exception error)
    {
        if (error is not IndexApiException { StatusCode: 402 }) return false;
        AccountAccessState = AccountAccessState.Inactive;
        StatusMessage = "Index Pro required";
        chatCancellation?.Cancel();
        ShowToast("Index Pro is required");
        return true;
    }

    /// <summary>
    /// Returns whether the value changed. Several setters use that result to skip follow-up work,
    /// such as a reload, when the same value is set again.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The lifetime token is cancelled before the gates are disposed. The finally blocks then see
    /// cancellation and skip Release, and waiters on either gate end with cancellation.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        chatCancellation?.Cancel();
        sessionGate.Dispose();
        flushGate.Dispose();
        lifetime.Dispose();
    }
}
