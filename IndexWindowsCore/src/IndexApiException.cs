/*
 * Carries an API failure message together with its numeric status code.
 */
namespace Index.Windows.Core;

public sealed class IndexApiException(string message, int statusCode) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
