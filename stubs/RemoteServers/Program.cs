// Stand-in for the remote servers the program talks to, which can't be had here: the gateway's gRPC service
// (PlayGatewayBattlestarService, from the program's own .proto files), the OAuth sign-in endpoints (authorization
// page, token, revoke, sign-in success page) and the crash and trace upload endpoint. Each answer is computed from the
// request and what the stand-in keeps: accounts, tokens, encryption keys and game controls in memory; feedback and
// crash reports as files in its store folder; the games it offers from Data/servers.json.
//
//   dotnet run --project stubs/RemoteServers [-- --http-port 47100 --grpc-port 47101 --store <folder>]
//
// The store folder is RemoteServersStore in the temporary folder unless --store names another.
//
// The HTTP endpoints listen on http://localhost:<http-port>, the gateway (HTTP/2 without TLS) on localhost:<grpc-port>.
using Google.Hpe.Stubs.RemoteServers;
using Microsoft.AspNetCore.Server.Kestrel.Core;

string Option(string name, string fallback)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

var httpPort = int.Parse(Option("--http-port", "47100"));
var grpcPort = int.Parse(Option("--grpc-port", "47101"));
var store = Path.GetFullPath(Option("--store", Path.Combine(Path.GetTempPath(), "RemoteServersStore")));
Directory.CreateDirectory(store);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(httpPort, listen => listen.Protocols = HttpProtocols.Http1);
    kestrel.ListenLocalhost(grpcPort, listen => listen.Protocols = HttpProtocols.Http2);
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddGrpc();
var httpBaseUrl = $"http://localhost:{httpPort}";
var offers = Offers.Load(Path.Combine(AppContext.BaseDirectory, "Data", "servers.json"), httpBaseUrl);
builder.Services.AddSingleton(offers);
builder.Services.AddSingleton(new Store(store));
builder.Services.AddSingleton<OAuthServer>();

var app = builder.Build();
app.MapGrpcService<GatewayService>().RequireHost($"*:{grpcPort}");
var oauth = app.Services.GetRequiredService<OAuthServer>();
app.MapGet("/o/oauth2/auth", oauth.Authorize);
app.MapPost("/token", oauth.ExchangeAsync);
app.MapPost("/revoke", oauth.Revoke);
app.MapPost("/v1/tokenbootstrap", oauth.AndroidAuthCodeAsync);
app.MapGet("/auth/signin/success", () => Results.Content("<html><body>Signed in. You may close this page.</body></html>", "text/html"));
app.MapPost("/cr/report", app.Services.GetRequiredService<Store>().KeepCrashReportAsync);
app.MapGet("/files/{name}", (string name) => offers.File(name) is { } path ? Results.File(path) : Results.NotFound());

app.Start();
Console.WriteLine($"Remote servers stand-in: HTTP on {httpBaseUrl}, gateway on http://localhost:{grpcPort}, store {store}");
app.WaitForShutdown();
