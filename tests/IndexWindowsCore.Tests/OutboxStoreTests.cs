/*
 * Tests OutboxStore in a fresh temp folder per test: pending order, annotation updates, removal
 * with assets, and asset names that try to leave their folder. Staged builds the Notepad
 * screen-context capture that ContentApiTests uploads too.
 */
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class OutboxStoreTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));
    private readonly OutboxStore outbox;

    public OutboxStoreTests() => outbox = new OutboxStore(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each call makes new Guids, so staged captures never share an id; the title goes into both
    /// the origin and the envelope, and the mechanism starts as DoubleControl.
    /// </summary>
    internal static StagedCapture Staged(DateTimeOffset queuedAt, string title = "notes.txt - Notepad") => new(
        CaptureEnvelope.Create(
            Guid.NewGuid(),
            SourceKinds.ScreenContext,
            new CaptureOrigin("windows", CaptureMechanisms.DoubleControl, Guid.NewGuid(), "1.0.0", "notepad", null, title),
            null,
            title,
            null,
            null,
            null,
            false),
        null,
        null,
        queuedAt);

    [Fact]
    public async Task PendingReturnsTheOldestFirstAndSkipsFoldersWithoutCapture()
    {
        var now = DateTimeOffset.UtcNow;
        var newer = Staged(now);
        var older = Staged(now.AddMinutes(-5));
        // The newer capture is enqueued first, so the expected order can only come from the queued
        // time.
        await outbox.EnqueueAsync(newer);
        await outbox.EnqueueAsync(older);
        // This leaves a capture folder with no capture in it, which PendingAsync must pass over.
        outbox.AssetPath(Guid.NewGuid(), "screenshot.png");

        var pending = await outbox.PendingAsync();

        Assert.Equal(
            [older.Capture.ClientCaptureId, newer.Capture.ClientCaptureId],
            pending.Select(item => item.Capture.ClientCaptureId));
    }

    [Fact]
    public async Task UpdateAnnotationWritesTheNoteAsATripleControlCapture()
    {
        var staged = Staged(DateTimeOffset.UtcNow);
        await outbox.EnqueueAsync(staged);

        // Adding a note also switches the origin's mechanism to TripleControl; an unknown id
        // throws FileNotFoundException.
        await outbox.UpdateAnnotationAsync(staged.Capture.ClientCaptureId, "for the quarterly report");

        var updated = await outbox.ReadAsync(staged.Capture.ClientCaptureId);
        Assert.Equal("for the quarterly report", updated!.Capture.Annotation);
        Assert.Equal(CaptureMechanisms.TripleControl, updated.Capture.Origin.Mechanism);
        await Assert.ThrowsAsync<FileNotFoundException>(() => outbox.UpdateAnnotationAsync(Guid.NewGuid(), "lost"));
    }

    [Fact]
    public async Task RemoveDeletesTheCaptureWithItsAsset()
    {
        var staged = Staged(DateTimeOffset.UtcNow);
        await outbox.EnqueueAsync(staged);
        var asset = outbox.AssetPath(staged.Capture.ClientCaptureId, "screenshot.png");
        await File.WriteAllBytesAsync(asset, [1, 2, 3]);

        // Removing the capture also removes the asset file written into its folder.
        await outbox.RemoveAsync(staged.Capture.ClientCaptureId);

        Assert.False(File.Exists(asset));
        Assert.Empty(await outbox.PendingAsync());
    }

    [Fact]
    public void AssetPathKeepsAParentNameInsideTheCaptureFolder()
    {
        var captureId = Guid.NewGuid();
        var folder = Path.Combine(Path.GetFullPath(root), captureId.ToString("D"));

        // A backslash name and a platform-joined name with .. both have to end up directly inside
        // the capture's folder.
        foreach (var name in new[] { @"..\x.png", Path.Combine("..", "x.png") })
        {
            Assert.Equal(folder, Path.GetDirectoryName(Path.GetFullPath(outbox.AssetPath(captureId, name))));
        }
    }
}
