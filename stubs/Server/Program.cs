// Stand-in for the BrivaBex server, a server that commands other machines and is not rebuilt here: a plain SignalR hub
// at /kkt for the KKT program (settings Token and MinVersion), and POST /{method}?user=NAME that sends that command,
// with the JSON body as its Data, to the connected program and answers with the program's KktResponse.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

await Server.Build(args).RunAsync();

public static class Server
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        var app = builder.Build();
        var token = app.Configuration["Token"];
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            if (request.Path.StartsWithSegments("/kkt") && request.Headers.Authorization != $"Bearer {token}" && request.Query["access_token"] != token)
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });
        app.MapHub<KktHub>("/kkt");
        app.MapPost("/{method}", async (string method, string? user, HttpRequest request, IHubContext<KktHub> hub) =>
        {
            JsonElement? data = request.ContentLength > 0 ? await JsonSerializer.DeserializeAsync<JsonElement>(request.Body) : null;
            var id = Guid.NewGuid();
            var response = KktHub.Pending[id] = new TaskCompletionSource<JsonElement>();
            await hub.Clients.Group(KktHub.Group).SendAsync(method, new { MessageId = id, Data = data, UserName = user });
            try
            {
                return Results.Json(await response.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            catch (TimeoutException)
            {
                KktHub.Pending.TryRemove(id, out _);
                return Results.Problem("No KKT program answered.", statusCode: StatusCodes.Status504GatewayTimeout);
            }
        });
        return app;
    }
}

public class KktHub(IConfiguration configuration) : Hub
{
    internal const string Group = "kkt";
    internal static readonly ConcurrentDictionary<Guid, TaskCompletionSource<JsonElement>> Pending = new();

    public override async Task OnConnectedAsync()
    {
        long.TryParse(Context.GetHttpContext()?.Request.Query["version"], out var version);
        if (version < configuration.GetValue<long>("MinVersion"))
            await Clients.Caller.SendAsync("Close", 1, "The app is out of date.");
        else
            await Groups.AddToGroupAsync(Context.ConnectionId, Group);
    }

    public void Response(JsonElement response)
    {
        if (Pending.TryRemove(response.GetProperty("messageId").GetGuid(), out var request))
            request.TrySetResult(response);
    }
}
