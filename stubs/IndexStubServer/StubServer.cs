// The stub server: one local ASP.NET Core app that holds the stand-in for the hosted sign-in
// service (/auth/v1) and the working replacement for the Index content API (/v1), neither of
// which can be had here. State lives in memory for the life of the process.
namespace Index.Windows.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new StubState();
        SignInStandIn.Map(app, state);
        ContentApi.Map(app, state);
        return app;
    }

    internal static IResult Error(int status, string message) =>
        Results.Json(new { error = new { message } }, statusCode: status);
}
