using System.Net.Http.Json;
using Index.Windows.Core;
using Index.Windows.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Index.Windows.Core.Tests;

/// <summary>
/// Starts the stub server in-process on a free loopback port and builds the clients as the program
/// builds them, pointed at it.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    public static readonly Uri CallbackUrl = new("index-app://auth/callback");
    private WebApplication? app;

    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Address = new Uri(app.Urls.First());
    }

    public async Task DisposeAsync() => await app!.DisposeAsync();

    public SupabaseAuthClient Auth() => new(Address, "test-publishable-key");

    public IndexApiClient Api() => new(Address);

    public async Task<(string Email, SupabaseSession Session)> SignUpAsync(bool premium = false)
    {
        var email = $"user-{Guid.NewGuid():N}@example.com";
        var session = await Auth().SignUpWithPasswordAsync(email, "correct horse", CallbackUrl);
        if (premium) await MakePremiumAsync(email);
        return (email, session!);
    }

    /// <summary>The test's own call to the stub's subscription stand-in.</summary>
    public async Task MakePremiumAsync(string email)
    {
        using var http = new HttpClient { BaseAddress = Address };
        (await http.PostAsJsonAsync("/stub/premium", new { email })).EnsureSuccessStatusCode();
    }
}
