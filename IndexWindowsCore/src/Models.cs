/*
 * Immutable records for a queued capture and a stored item with its relationships; nullable checks
 * are off, so any reference member may be null.
 */
#nullable disable
namespace Index.Windows.Core {
    using System;
    using System.Collections.Generic;
    using System.Text.Json;

    /// <summary>
    /// ScreenshotAssetId is Guid? and can be absent.
    /// </summary>
    public sealed record StagedCapture(CaptureEnvelope Capture, string ScreenshotPath, Guid? ScreenshotAssetId, DateTimeOffset QueuedAt);

    public sealed record BrainItemRelationship(
        Guid Id,
        Guid RelatedItemId,
        string Type,
        string Source,
        string Direction,
        string Note,
        double? Confidence,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);

    /// <summary>
    /// Record equality compares Metadata and Relationships by reference, so two items with equal
    /// contents in separate collections are unequal.
    /// </summary>
    public sealed record BrainItem(
        Guid Id,
        string Kind,
        string Status,
        string Title,
        string CanonicalUrl,
        string Annotation,
        string UserContent,
        string NormalizedMarkdown,
        string ExtractedText,
        string Summary,
        Dictionary<string, JsonElement> Metadata,
        IReadOnlyList<BrainItemRelationship> Relationships,
        DateTimeOffset CapturedAt,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);
}
