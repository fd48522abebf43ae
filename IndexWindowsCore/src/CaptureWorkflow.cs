/*
 * Records for a capture acceptance result and a named stream event with raw JSON data.
 */
using System;
using System.Text.Json;

namespace Index.Windows.Core;

public sealed record CaptureAccepted(
    Guid CaptureId,
    Guid ItemId,
    string Status,
    Guid? ProcessingId,
    bool Replayed);

public sealed record ConversationStreamEvent(
    string Name,
    JsonElement Data);
