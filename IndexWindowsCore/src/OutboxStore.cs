/*
 * Keeps queued captures on disk, one directory per capture id under a fixed root, holding a
 * capture.json payload plus any asset files placed there through AssetPath. Each write goes to a
 * uniquely named temporary file that is then moved over capture.json, so a reader sees either the
 * previous payload or the complete new one. PendingAsync gathers every directory that has a
 * payload and orders the results by QueuedAt. An annotation edit reads a payload, rewrites it and
 * enqueues it again while holding removalGate, which RemoveAsync also takes, so an edit and a
 * removal cannot interleave.
 */
namespace Index.Windows.Core;

public sealed class OutboxStore
{
    private readonly string rootDirectory;
    /// <summary>
    /// Serializes every EnqueueAsync, including the ones UpdateAnnotationAsync makes while it
    /// already holds removalGate, so the lock order is always removalGate first and then gate.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Held across a note's read and rewrite and across a removal, so a capture removed after its
    /// upload is never written back and sent again.
    /// </summary>
    private readonly SemaphoreSlim removalGate = new(1, 1);

    public OutboxStore(string rootDirectory)
    {
        // The root is resolved to an absolute path once, so a later change of the process's
        // current directory does not move the outbox.
        this.rootDirectory = Path.GetFullPath(rootDirectory);
        Directory.CreateDirectory(this.rootDirectory);
    }

    public async Task EnqueueAsync(StagedCapture staged, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The directory name is the capture id, so enqueuing the same id again replaces that
            // capture's payload rather than adding a second entry.
            var captureDirectory = CaptureDirectory(staged.Capture.ClientCaptureId);
            Directory.CreateDirectory(captureDirectory);
            var payloadPath = Path.Combine(captureDirectory, "capture.json");
            // The Guid makes each temporary name unique, and FileMode.CreateNew would throw rather
            // than reuse an existing file.
            var temporaryPath = Path.Combine(captureDirectory, $"capture.{Guid.NewGuid():N}.tmp");

            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.WriteThrough))
            {
                // WriteThrough together with the explicit flush pushes the bytes to disk before
                // the file is renamed into place.
                await System.Text.Json.JsonSerializer.SerializeAsync(
                    stream,
                    staged,
                    IndexJson.Options,
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // If serialization throws, this move never runs and the previous capture.json stays as
            // it was.
            File.Move(temporaryPath, payloadPath, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task UpdateAnnotationAsync(Guid captureId, string annotation, CancellationToken cancellationToken = default)
    {
        await removalGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing payload, such as one removed after its upload, raises an error instead of
            // being written back.
            var current = await ReadAsync(captureId, cancellationToken).ConfigureAwait(false)
                ?? throw new FileNotFoundException("The queued capture was not found.");
            // The with-expressions copy the record and change only the annotation and the origin
            // mechanism; QueuedAt is kept, so the capture keeps its place in PendingAsync.
            var updated = current with
            {
                Capture = current.Capture with
                {
                    Annotation = annotation,
                    Origin = current.Capture.Origin with { Mechanism = CaptureMechanisms.TripleControl },
                },
            };
            await EnqueueAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            removalGate.Release();
        }
    }

    public async Task<StagedCapture?> ReadAsync(Guid captureId, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(CaptureDirectory(captureId), "capture.json");
        // Returns null when the payload is absent; the deserializer also yields null if the file
        // holds a JSON null.
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await System.Text.Json.JsonSerializer.DeserializeAsync<StagedCapture>(
            stream,
            IndexJson.Options,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StagedCapture>> PendingAsync(CancellationToken cancellationToken = default)
    {
        var pending = new List<StagedCapture>();
        foreach (var directory in Directory.EnumerateDirectories(rootDirectory))
        {
            var path = Path.Combine(directory, "capture.json");
            // Directories that hold only assets and no payload yet are skipped.
            if (!File.Exists(path)) continue;
            await using var stream = File.OpenRead(path);
            var item = await System.Text.Json.JsonSerializer.DeserializeAsync<StagedCapture>(
                stream,
                IndexJson.Options,
                cancellationToken).ConfigureAwait(false);
            if (item is not null) pending.Add(item);
        }
        // Oldest first by QueuedAt, returned as an array snapshot.
        return pending.OrderBy(item => item.QueuedAt).ToArray();
    }

    public async Task RemoveAsync(Guid captureId)
    {
        var directory = CaptureDirectory(captureId);
        await removalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The recursive delete removes the payload and its assets together, and a directory
            // that is already gone is a no-op.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        finally
        {
            removalGate.Release();
        }
    }

    public string AssetPath(Guid captureId, string filename)
    {
        var directory = CaptureDirectory(captureId);
        Directory.CreateDirectory(directory);
        // Path.GetFileName drops any directory part, so a name such as "..\x\a.png" becomes
        // "a.png" inside this capture's directory.
        return Path.Combine(directory, Path.GetFileName(filename));
    }

    private string CaptureDirectory(Guid captureId) => Path.Combine(rootDirectory, captureId.ToString("D"));
}
