/*
 * Turns global Ctrl-tap actions and direct calls into captures. It checks that the user may
 * capture, snapshots the foreground window and clipboard text, stages the capture through
 * WindowsCaptureService, and enqueues it in the model, while the overlay shows saving, failure,
 * queued or confirmed states. lastCaptureId remembers the newest capture, so a later
 * UpgradeToComposer action can attach an annotation to it. composerCaptureId tells a finishing
 * capture that the composer has taken over its outcome. The tap monitor runs only while the model
 * reports CanUseIndex.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Core = Index.Windows.Core;

namespace Index.Windows;

/// <summary>
/// Orchestrates Double Control capture without blocking WPF/input threads.
/// </summary>
internal sealed class QuickCaptureController : IDisposable
{
    private readonly AppViewModel model;
    private readonly WindowsCaptureService captureService;
    private readonly GlobalCtrlTapMonitor monitor;
    /// <summary>
    /// Newest capture that can still be annotated; it is cleared when that same capture fails.
    /// </summary>
    private Guid? lastCaptureId;
    /// <summary>
    /// Capture currently open in the composer, or null once the composer is dismissed.
    /// </summary>
    private Guid? composerCaptureId;
    private readonly QuickCaptureOverlayController overlay = new();

    public QuickCaptureController(AppViewModel model)
    {
        this.model = model;
        // Captures are staged into the model's outbox.
        captureService = new WindowsCaptureService(model.Outbox);
        monitor = new GlobalCtrlTapMonitor(Application.Current.Dispatcher, HandleAction);
        model.PropertyChanged += ModelPropertyChanged;
    }

    public void Start() => UpdateMonitor();

    /// <summary>
    /// Fire-and-forget: the task is discarded, and a shortcut capture never offers the composer.
    /// </summary>
    public void CaptureNow() => _ = CaptureAsync(Core.CaptureMechanisms.GlobalShortcut, false);

    private void HandleAction(Core.CtrlTapAction action)
    {
        if (action == Core.CtrlTapAction.Capture)
        {
            _ = CaptureAsync(Core.CaptureMechanisms.DoubleControl, true);
            return;
        }

        // An upgrade is ignored when no capture is remembered, for example after the last one
        // failed.
        if (action == Core.CtrlTapAction.UpgradeToComposer && lastCaptureId.HasValue)
        {
            composerCaptureId = lastCaptureId;
            // The id is copied, so the annotation callback targets this capture even if
            // lastCaptureId changes later.
            var id = lastCaptureId.Value;
            overlay.ShowComposer(
                annotation => model.UpdateQueuedCaptureAsync(id, annotation),
                async () =>
                {
                    composerCaptureId = null;
                    await model.DismissComposerAsync();
                });
        }
    }

    private async Task CaptureAsync(string mechanism, bool allowComposer)
    {
        if (!model.IsAuthenticated) { overlay.ShowFailure("Sign in to Index before capturing"); return; }
        if (!model.CanUseIndex) { overlay.ShowFailure("Index Pro is required"); return; }
        var startedAt = DateTimeOffset.UtcNow;
        var captureId = Guid.NewGuid();
        // Set before any await, so an UpgradeToComposer arriving mid-capture refers to this
        // capture.
        lastCaptureId = captureId;
        var foreground = captureService.SnapshotForegroundWindow();
        var clipboardText = ClipboardText();
        overlay.ShowSaving();

        var attempt = await captureService.CaptureAsync(
            captureId,
            mechanism,
            foreground,
            clipboardText,
            default);

        if (attempt.WasBlocked)
        {
            // Cleared only if no newer capture has replaced it in the meantime.
            if (lastCaptureId == captureId) lastCaptureId = null;
            overlay.ShowFailure(attempt.FailureMessage ?? "Capture skipped for this window");
            return;
        }

        if (attempt.Staged is null)
        {
            if (lastCaptureId == captureId) lastCaptureId = null;
            overlay.ShowFailure(attempt.FailureMessage ?? "Couldn’t save this capture");
            return;
        }
        var enqueueState = await model.EnqueueCaptureAsync(attempt.Staged, !allowComposer);
        if (enqueueState == CaptureSaveState.Failed)
        {
            if (lastCaptureId == captureId) lastCaptureId = null;
            overlay.ShowFailure(attempt.FailureMessage ?? "Couldn’t save this capture");
            return;
        }
        if (!allowComposer)
        {
            if (enqueueState == CaptureSaveState.UploadedAndRefreshed) overlay.ShowConfirmation("Added to Index");
            else overlay.ShowQueued();
            return;
        }

        var processingElapsed = DateTimeOffset.UtcNow - startedAt;
        // Composer-eligible captures take at least 520 ms from start; for example, 200 ms elapsed
        // adds a 320 ms delay. An upgrade arriving in that time sets composerCaptureId before the
        // check below.
        var minimumProcessing = TimeSpan.FromMilliseconds(520);
        if (processingElapsed < minimumProcessing)
            await Task.Delay(minimumProcessing - processingElapsed);

        // If the composer took this capture, no flush or confirmation is shown here.
        if (composerCaptureId != captureId)
        {
            if (await model.FlushOutboxAsync()) overlay.ShowConfirmation("Added to Index");
            else overlay.ShowQueued();
        }
    }

    private static string? ClipboardText()
    {
        // COM or invalid-operation errors from the clipboard yield no text instead of failing the
        // capture.
        try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
        catch (Exception exception) when (exception is COMException or InvalidOperationException) { return null; }
    }

    private void ModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(AppViewModel.CanUseIndex)) UpdateMonitor();
    }

    private void UpdateMonitor()
    {
        // Losing access disposes the monitor; regaining it calls Start again.
        if (model.CanUseIndex) monitor.Start();
        else monitor.Dispose();
    }

    public void Dispose()
    {
        model.PropertyChanged -= ModelPropertyChanged;
        monitor.Dispose();
    }
}
