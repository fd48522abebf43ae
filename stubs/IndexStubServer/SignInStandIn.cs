// A plain stand-in for the hosted sign-in service (its /auth/v1 REST routes, as
// SupabaseAuthClient calls them): password sign-up and sign-in, OAuth with PKCE for any provider,
// and token refresh. It is not the real service; it keeps users and sessions in memory.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using static Index.Windows.Stubs.StubServer;

namespace Index.Windows.Stubs;

/// <summary>
/// Serves sign-up, token grants and authorize under the StubState lock; granted sessions come from
/// Session, and authorize stores the code that the pkce grant removes.
/// </summary>
internal static class SignInStandIn
{
    private const int SessionSeconds = 3600;

    public static void Map(WebApplication app, StubState state)
    {
        // Every call of the client carries the publishable key; the browser's authorize call does not.
        var keyed = app.MapGroup("/auth/v1").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["apikey"])
                ? Error(401, "No API key found in request.")
                : await next(context));

        keyed.MapPost("/signup", ([FromBody] JsonElement body) =>
        {
            var email = Text(body, "email");
            var password = Text(body, "password");
            lock (state)
            {
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                    return Error(400, "Email and password are required.");
                if (state.FindUser(email) is not null) return Error(422, "User already registered.");
                var user = new StubUser(email, password);
                state.Users.Add(user);
                return Session(state, user);
            }
        });

        keyed.MapPost("/token", ([FromQuery(Name = "grant_type")] string? grantType, [FromBody] JsonElement body) =>
        {
            lock (state)
            {
                switch (grantType)
                {
                    case "password":
                        var user = state.FindUser(Text(body, "email"));
                        return user?.Password is not null && user.Password == Text(body, "password")
                            ? Session(state, user)
                            : Error(400, "Invalid login credentials.");
                    case "refresh_token":
                        return state.RefreshTokens.Remove(Text(body, "refresh_token") ?? string.Empty, out var owner)
                            ? Session(state, owner)
                            : Error(400, "Invalid refresh token.");
                    case "pkce":
                        var verifier = Text(body, "code_verifier") ?? string.Empty;
                        return state.AuthCodes.Remove(Text(body, "auth_code") ?? string.Empty, out var grant)
                            && grant.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                                ? Session(state, grant.User)
                                : Error(400, "Invalid code or code verifier.");
                    default:
                        return Error(400, "Unsupported grant type.");
                }
            }
        });

        app.MapGet("/auth/v1/authorize", (
            string provider,
            [FromQuery(Name = "redirect_to")] string redirectTo,
            [FromQuery(Name = "code_challenge")] string challenge) =>
        {
            var code = Token();
            lock (state)
            {
                // Unlike the hosted service, which sends the browser on to the provider, this stub
                // skips the provider and redirects straight back with a code for one made-up user
                // per provider.
                var email = $"{provider}-user@example.com";
                var user = state.FindUser(email);
                if (user is null) state.Users.Add(user = new StubUser(email, null));
                state.AuthCodes[code] = (user, challenge);
            }
            return Results.Redirect(redirectTo + (redirectTo.Contains('?') ? "&" : "?") + "code=" + code);
        });
    }

    private static IResult Session(StubState state, StubUser user)
    {
        // Access tokens here are random hex strings, while the hosted service issues JWTs.
        var accessToken = Token();
        var refreshToken = Token();
        state.AccessTokens[accessToken] = (user, DateTimeOffset.UtcNow.AddSeconds(SessionSeconds));
        state.RefreshTokens[refreshToken] = user;
        return Results.Json(new
        {
            access_token = accessToken,
            token_type = "bearer",
            expires_in = SessionSeconds,
            refresh_token = refreshToken,
            user = new { id = user.Id, email = user.Email },
        });
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
