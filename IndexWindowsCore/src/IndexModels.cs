/*
 * Defines the JSON shape of a capture: an envelope holding its origin, optional text fields,
 * attached assets and privacy flags, plus shared serializer settings. Create builds schema version
 * 1 envelopes stamped with the current UTC time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Index.Windows.Core;

public static class IndexJson
{
    /// <summary>
    /// Uses camel-case names, reads property names case-insensitively, and omits null properties
    /// when writing, so unset optional texts are left out of the output.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
}

public sealed record CaptureEnvelope(
    int SchemaVersion,
    Guid ClientCaptureId,
    DateTimeOffset CapturedAt,
    string SourceKind,
    CaptureOrigin Origin,
    string? Url,
    string? Title,
    string? SelectedText,
    string? VisibleText,
    string? OcrText,
    string? Annotation,
    IReadOnlyList<CaptureAsset> Assets,
    CapturePrivacy Privacy)
{
    /// <summary>
    /// Always passes null for VisibleText and an empty asset list; Create itself never sets either.
    /// </summary>
    public static CaptureEnvelope Create(Guid clientCaptureId, string sourceKind, CaptureOrigin origin, string? url, string? title, string? selectedText, string? ocrText, string? annotation, bool screenshotIncluded) =>
        new(1, clientCaptureId, DateTimeOffset.UtcNow, sourceKind, origin, url, title, selectedText, null, ocrText, annotation, Array.Empty<CaptureAsset>(), new CapturePrivacy(screenshotIncluded));
}

public sealed record CaptureOrigin(
    string Platform,
    string Mechanism,
    Guid DeviceId,
    string? AppVersion,
    string? SourceApplication,
    string? SourceBundleId,
    string? WindowTitle);

/// <summary>
/// The redaction and private-window flags default to false unless given.
/// </summary>
public sealed record CapturePrivacy(
    bool ScreenshotIncluded,
    bool RedactionsApplied = false,
    bool PrivateWindowDetected = false);

/// <summary>
/// ByteCount and Sha256 are stored as given; nothing in this record checks them.
/// </summary>
public sealed record CaptureAsset(
    Guid ClientAssetId,
    Guid UploadId,
    string Filename,
    string DeclaredMimeType,
    long ByteCount,
    string Sha256,
    string? Role);
