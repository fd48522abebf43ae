using System.Net;
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class SignInTests(StubFixture stub) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task SignUpThenSignInWithPassword()
    {
        var (email, created) = await stub.SignUpAsync();

        var session = await stub.Auth().SignInWithPasswordAsync(email, "correct horse");

        Assert.Equal(created.User.Id, session!.User.Id);
        Assert.Equal(email, session.User.Email);
        // Signing in starts a new session, so the access token differs from the sign-up one.
        Assert.NotEqual(created.AccessToken, session.AccessToken);
    }

    [Fact]
    public async Task ATakenEmailAndAWrongPasswordAreRefusedWithTheirStatus()
    {
        var (email, _) = await stub.SignUpAsync();

        var signUp = await Assert.ThrowsAsync<IndexApiException>(() => stub.Auth().SignUpWithPasswordAsync(email, "another one", StubFixture.CallbackUrl));
        var signIn = await Assert.ThrowsAsync<IndexApiException>(() => stub.Auth().SignInWithPasswordAsync(email, "wrong password"));

        Assert.Equal(422, signUp.StatusCode);
        Assert.Equal(400, signIn.StatusCode);
    }

    [Fact]
    public async Task OAuthCodeIsExchangedOnceWithItsVerifier()
    {
        var auth = stub.Auth();
        var request = auth.CreateOAuthRequest("google", StubFixture.CallbackUrl);

        // AuthorizeAsync plays the browser; the code is then exchanged with the verifier of the
        // same request.
        var code = await AuthorizeAsync(request);
        var session = await auth.ExchangeCodeAsync(code, request.CodeVerifier);

        Assert.Equal("google-user@example.com", session.User.Email);
        var replay = await Assert.ThrowsAsync<IndexApiException>(() => auth.ExchangeCodeAsync(code, request.CodeVerifier));
        Assert.Equal(400, replay.StatusCode);
    }

    [Fact]
    public async Task OAuthCodeIsRefusedWithAnotherVerifier()
    {
        var auth = stub.Auth();
        var request = auth.CreateOAuthRequest("apple", StubFixture.CallbackUrl);
        // A second request has a verifier of its own, which does not hash to the challenge the
        // code was issued for.
        var other = auth.CreateOAuthRequest("apple", StubFixture.CallbackUrl);

        var code = await AuthorizeAsync(request);

        var refused = await Assert.ThrowsAsync<IndexApiException>(() => auth.ExchangeCodeAsync(code, other.CodeVerifier));
        Assert.Equal(400, refused.StatusCode);
    }

    [Fact]
    public async Task RefreshGivesANewSessionAndRetiresTheOldRefreshToken()
    {
        var (_, session) = await stub.SignUpAsync();

        var refreshed = await stub.Auth().RefreshAsync(session.RefreshToken);

        Assert.Equal(session.User.Id, refreshed.User.Id);
        Assert.NotEqual(session.AccessToken, refreshed.AccessToken);
        // Refresh removes the old refresh token, so using it again fails.
        await Assert.ThrowsAsync<IndexApiException>(() => stub.Auth().RefreshAsync(session.RefreshToken));
    }

    /// <summary>Opens the authorize page as the browser does and reads the code from the callback link.</summary>
    private static async Task<string> AuthorizeAsync(OAuthRequest request)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(request.AuthorizationUri);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var callback = response.Headers.Location!;
        Assert.StartsWith("index-app://auth/callback?code=", callback.OriginalString);
        // The callback URL has no query, so the stub adds ?code= with the code last and everything
        // after code= is the code.
        return callback.OriginalString.Split("code=")[1];
    }
}
