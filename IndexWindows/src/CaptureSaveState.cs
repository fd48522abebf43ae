namespace Index.Windows;

/// <summary>
/// What became of a capture: not saved, queued in the outbox, or uploaded and the lists refreshed.
/// </summary>
internal enum CaptureSaveState
{
    Failed,
    SavedLocally,
    UploadedAndRefreshed,
}
