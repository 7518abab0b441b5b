// Stand-in for the VPN daemon ("hashi-net"), its sign-in service and its ixviro command-line
// tool, none of which can be had here. With no arguments it serves the daemon's local API on the
// named pipe IXVIRO_LOCALAPI_PIPE and the sign-in page on 127.0.0.1:IXVIRO_SIGNIN_PORT; with
// "up" or "down" it is the CLI and posts that command to the running stand-in. State lives in
// memory.
using System.Net;
using Ixviro.Desktop.Configuration;
using Ixviro.Desktop.Services.Ixviro;
using IxviroDaemon;

var config = new AppConfig();
if (args.Length > 0)
{
    return await RunCliAsync(args[0]);
}

var signInPort = int.TryParse(Environment.GetEnvironmentVariable("IXVIRO_SIGNIN_PORT"), out var port) ? port : 41780;
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (OperatingSystem.IsWindows())
    {
        kestrel.ListenNamedPipe(config.LocalApiPipeName);
    }
    else
    {
        // .NET's NamedPipeClientStream maps a pipe name to this socket on Linux.
        var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + config.LocalApiPipeName);
        File.Delete(socketPath);
        kestrel.ListenUnixSocket(socketPath);
    }
    kestrel.Listen(IPAddress.Loopback, signInPort);
});

var app = builder.Build();
var daemon = new DaemonState($"http://127.0.0.1:{signInPort}/signin/");

app.MapGet("/localapi/v0/status", () => Results.Json(daemon.Status()));
app.MapGet("/localapi/v0/watch-bus", async (HttpContext context) =>
{
    var watcher = daemon.Watch();
    context.Response.ContentType = "application/json";
    try
    {
        await foreach (var line in watcher.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync(line + "\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException)
    {
        // the client went away
    }
    finally
    {
        daemon.Unwatch(watcher);
    }
});
app.MapPost("/localapi/v0/login", () => Results.Json(daemon.Login()));
app.MapPost("/localapi/v0/logout", () => daemon.Logout());
app.MapPost("/localapi/v0/up", () => daemon.Up() is { } error ? Results.Text(error, statusCode: 409) : Results.Ok());
app.MapPost("/localapi/v0/down", () => daemon.Down());
app.MapGet("/localapi/v0/profiles", () => Results.Json(daemon.Profiles()));
app.MapPost("/localapi/v0/profiles/{id}", (string id) => daemon.Switch(id) ? Results.Ok() : Results.NotFound());
app.MapPut("/localapi/v0/profiles/", () => daemon.NewProfile());
app.MapPost("/localapi/v0/quit", () => daemon.Quit());
app.MapGet("/signin/{code}", (string code, string? email) =>
{
    if (!daemon.IsPendingSignIn(code))
    {
        return Results.NotFound();
    }
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
    {
        return Results.Content(
            "<html><body><form method=\"get\"><label>Email <input name=\"email\" type=\"email\"></label>" +
            "<button type=\"submit\">Sign in</button></form></body></html>", "text/html");
    }
    daemon.CompleteSignIn(code, email.Trim());
    return Results.Content($"<html><body>Signed in as {WebUtility.HtmlEncode(email)}.</body></html>", "text/html");
});

Console.WriteLine($"ixviro stand-in: local API on pipe '{config.LocalApiPipeName}', sign-in page on 127.0.0.1:{signInPort}");
app.Run();
return 0;

// The CLI: posts up or down to the running stand-in; exits 0, or 1 with the daemon's message.
async Task<int> RunCliAsync(string command)
{
    if (command is not ("up" or "down"))
    {
        Console.Error.WriteLine("usage: ixviro [up|down]");
        return 2;
    }

    try
    {
        using var client = new LocalApiHttpClientFactory(config).CreatePipeClient();
        using var response = await client.PostAsync("localapi/v0/" + command, null);
        if (response.IsSuccessStatusCode)
        {
            return 0;
        }
        Console.Error.WriteLine(await response.Content.ReadAsStringAsync());
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"ixviro {command}: {ex.Message}");
    }
    return 1;
}
