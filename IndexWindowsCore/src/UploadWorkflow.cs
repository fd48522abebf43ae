/*
 * Records for an upload initiation result with an optional plan giving target URL and method.
 */
using System;
using System.Collections.Generic;

namespace Index.Windows.Core;

public sealed record UploadPlan(
    string Url,
    string Method,
    Dictionary<string, string>? Headers,
    bool? Authenticated);

public sealed record UploadInitiateResult(
    Guid UploadId,
    string Status,
    UploadPlan? Upload);
