using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Index.Windows.Core;

/// <summary>
/// Keeps the HTTP status code alongside the message for callers.
/// </summary>
public sealed class IndexApiException(string message, int statusCode) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
