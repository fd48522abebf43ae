/*
 * Immutable record pairing an authorization URI with its code verifier, compared by value.
 */
namespace Index.Windows.Core;

public sealed record OAuthRequest(Uri AuthorizationUri, string CodeVerifier);
