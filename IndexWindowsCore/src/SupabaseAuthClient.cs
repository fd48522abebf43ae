/*
 * Talks to the Supabase Auth REST endpoints: it builds a PKCE authorize URL, then exchanges the
 * returned code, refreshes a session, signs in or signs up with a password. Each request uses a
 * path relative to the client's BaseAddress and carries the publishable key in an apikey header.
 * Token responses pass through ParseSessionAsync, which turns a non-success status into
 * IndexApiException and a success body into a SupabaseSession with an absolute expiry. The
 * verifier returned by CreateOAuthRequest has to be kept by the caller and handed to
 * ExchangeCodeAsync along with the code from the redirect.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace Index.Windows.Core;

public sealed class SupabaseAuthClient
{
    private readonly Uri supabaseUrl;
    private readonly string publishableKey;
    private readonly HttpClient http;

    public SupabaseAuthClient(Uri supabaseUrl, string publishableKey, HttpClient? httpClient = null)
    {
        this.supabaseUrl = supabaseUrl;
        this.publishableKey = publishableKey;
        http = httpClient ?? new HttpClient();
        // The base address and timeout are set on a supplied client as well as on a new one,
        // replacing whatever it had.
        http.BaseAddress = supabaseUrl;
        http.Timeout = TimeSpan.FromSeconds(45);
    }

    public OAuthRequest CreateOAuthRequest(string provider, Uri redirectUri)
    {
        // 48 random bytes encode to 64 unpadded base64url characters, which falls inside the 43 to
        // 128 character range PKCE allows for a verifier.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        // The challenge is the base64url SHA-256 of the verifier's ASCII bytes; only the challenge
        // is sent now, and the verifier proves possession later at exchange.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var query = new Dictionary<string, string>
        {
            ["provider"] = provider,
            ["redirect_to"] = redirectUri.ToString(),
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "s256",
        };
        // Because the path starts with a slash, it replaces any path already on supabaseUrl and
        // keeps only its scheme, host and port.
        var authorize = new UriBuilder(new Uri(supabaseUrl, "/auth/v1/authorize"))
        {
            Query = string.Join("&", query.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))),
        };
        return new OAuthRequest(authorize.Uri, verifier);
    }

    public async Task<SupabaseSession> ExchangeCodeAsync(string code, string verifier, CancellationToken cancellationToken = default)
    {
        // The code and verifier must come from the same CreateOAuthRequest round, or the server's
        // challenge check fails.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/v1/token?grant_type=pkce")
        {
            Content = JsonContent.Create(new { auth_code = code, code_verifier = verifier }),
        };
        ApplyHeaders(request);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ParseSessionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SupabaseSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // ParseSession requires a refresh_token in the reply, so a successful refresh always
        // yields a new refresh token alongside the access token.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token")
        {
            Content = JsonContent.Create(new { refresh_token = refreshToken }),
        };
        ApplyHeaders(request);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ParseSessionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SupabaseSession?> SignInWithPasswordAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/v1/token?grant_type=password")
        {
            Content = JsonContent.Create(new { email, password }),
        };
        ApplyHeaders(request);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ParseSessionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SupabaseSession?> SignUpWithPasswordAsync(string email, string password, Uri redirectUri, CancellationToken cancellationToken = default)
    {
        // The redirect target goes in the query string, escaped in the same way as in the
        // authorize URL.
        var endpoint = "/auth/v1/signup?redirect_to=" + Uri.EscapeDataString(redirectUri.ToString());
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { email, password }),
        };
        ApplyHeaders(request);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, but on failure only the status code is carried
        // into the exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IndexApiException("Account creation did not complete.", (int)response.StatusCode);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        // A success reply without access_token returns null, so callers must handle an account
        // that was created with no session.
        return document.RootElement.TryGetProperty("access_token", out _)
            ? ParseSession(document.RootElement)
            : null;
    }

    private void ApplyHeaders(HttpRequestMessage request)
    {
        // The header is added per request rather than as a client default, and
        // TryAddWithoutValidation skips header format checks.
        request.Headers.TryAddWithoutValidation("apikey", publishableKey);
    }

    private static async Task<SupabaseSession> ParseSessionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IndexApiException("Sign in did not complete.", (int)response.StatusCode);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        return ParseSession(document.RootElement);
    }

    private static SupabaseSession ParseSession(System.Text.Json.JsonElement root)
    {
        // GetProperty throws when the key is missing; the ?? only covers a key whose value is JSON
        // null.
        var accessToken = root.GetProperty("access_token").GetString()
            ?? throw new System.Text.Json.JsonException("Supabase did not return an access token.");
        var refreshToken = root.GetProperty("refresh_token").GetString()
            ?? throw new System.Text.Json.JsonException("Supabase did not return a refresh token.");
        // expires_in is in seconds and is counted from the local clock at parse time, so 3600
        // gives an expiry one hour after this line runs.
        var expiresIn = root.GetProperty("expires_in").GetInt64();
        var user = root.GetProperty("user");
        var userId = user.GetProperty("id").GetGuid();
        // A missing email property gives a null email instead of an error.
        var email = user.TryGetProperty("email", out var emailValue) ? emailValue.GetString() : null;
        return new SupabaseSession(
            accessToken,
            refreshToken,
            expiresIn,
            DateTimeOffset.UtcNow.AddSeconds(expiresIn),
            new SupabaseUser(userId, email));
    }

    /// <summary>
    /// Standard base64 made URL-safe: padding is dropped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
