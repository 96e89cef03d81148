/*
 * Runs the console program's entry point, its config reading and its server link against the hub
 * server, built in-process on a free local port. StartServer sets the token to "secret" and the
 * minimum version to the program's own version. A connection with that version and token is
 * therefore accepted, and one with a version one lower is told to close. The config test points
 * HOME at a temporary folder and restores it afterwards, because GetConfigPath builds its path
 * from HOME.
 */
using System.Text;
using System.Text.Json;
using BrivaBex.Console;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BrivaBex.Tests;

// Jobs 1, 2 and 13: the start, the config and the server link, against the server stand-in
public class ProgramTests
{
    /// <summary>
    /// Must equal what Program prints for -v; it is also the server's MinVersion, so connections
    /// that send it pass the version check.
    /// </summary>
    private const string version = "2403200";

    private static async Task<(WebApplication Server, string Url)> StartServer()
    {
        // Port 0 lets the system choose a free port; after StartAsync, Urls holds the real
        // address.
        var server = Server.Build(["--urls", "http://127.0.0.1:0", "--Token", "secret", "--MinVersion", version]);
        await server.StartAsync();
        return (server, server.Urls.First());
    }

    /// <summary>
    /// A new manager and KKT for each call, so each connection drives its own register.
    /// </summary>
    private static WsConnectionManager Connection() => new(new KktManager(new KKT()));

    [Fact]
    public async Task Version()
    {
        var (stdout, output) = (System.Console.Out, new StringWriter());
        System.Console.SetOut(output);
        await Console.Program.Main(["-v"]);
        System.Console.SetOut(stdout);
        Assert.Equal(version, output.ToString().Trim());
    }

    [Fact]
    public async Task ServerCommandsRunOnTheKkt()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        var ws = Connection();
        // A fresh TaskCompletionSource is passed because this test does not wait for the end of
        // the connection.
        Assert.Null(await ws.Start($"{url}/kkt", "secret", version, new()));
        using var http = new HttpClient();

        // The server answers with the program's KktResponse as JSON, with camelCase names such as
        // data and success.
        async Task<JsonElement> Post(string method, object? data = null)
        {
            var body = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
            var response = await http.PostAsync($"{url}/{method}?user=Ivanov", body);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        Assert.False(string.IsNullOrEmpty((await Post("GetName")).GetProperty("data").GetString()));
        // The shift state arrives as its number, 1 for Shift_Opened.
        Assert.Equal(1, (await Post("OpenShift")).GetProperty("data").GetProperty("state").GetInt32());
        var sold = await Post("CreateSell", KktManagerTests.Sell());
        Assert.True(sold.GetProperty("success").GetBoolean());
        // CreateSellResult carries only the receipt and document numbers; the shift opening was
        // document 1.
        Assert.Equal("""{"receiptNumber":1,"documentNumber":2}""", sold.GetProperty("data").GetRawText());
        await ws.Stop();
    }

    [Fact]
    public async Task Start_RefusedOrClosedByTheServer()
    {
        var (server, url) = await StartServer();
        // With a wrong token the server answers 401, which Start turns into Unathorized.
        Assert.Equal(Messages.Unathorized, await Connection().Start($"{url}/kkt", "wrong", version, new()));
        // The .invalid domain never resolves, so the name lookup fails and gives HostNotFound.
        Assert.Equal(Messages.HostNotFound, await Connection().Start("http://no-such-host.invalid/kkt", "secret", version, new()));

        var outdated = new TaskCompletionSource<(int, string)>();
        // A version one below MinVersion still connects, but the hub sends Close with code 1,
        // which completes the outdated task.
        Assert.Null(await Connection().Start($"{url}/kkt", "secret", "2403199", outdated));
        Assert.Equal(1, (await outdated.Task.WaitAsync(TimeSpan.FromSeconds(10))).Item1);

        var lost = new TaskCompletionSource<(int, string)>();
        var ws = Connection();
        Assert.Null(await ws.Start($"{url}/kkt", "secret", version, lost));
        // A second Start on the same instance is refused without connecting again.
        Assert.Equal(Messages.ConnectionAlreadyStarted, await ws.Start($"{url}/kkt", "secret", version, new()));
        // Stopping the server drops the connection, so Closed completes lost with code 0 and a
        // text ending in the CannotConnectToServer message.
        await server.DisposeAsync();
        var (code, reason) = await lost.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, code);
        Assert.EndsWith(Messages.CannotConnectToServer(), reason);
    }

    [Fact]
    public void Config_InvalidFileGivesNull()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        var temp = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", temp);
        try
        {
            // The config lives under HOME in .lorbero/kkt; with no file, GetConfig gives null.
            Assert.Equal(Path.Combine(temp, ".lorbero", "kkt", "config.json"), Config.GetConfigPath());
            Assert.Null(Config.GetConfig());
            // Broken JSON, an empty token and a missing endpoint each make GetConfig return null;
            // only the last file, which has both values, is read.
            foreach (var json in new[] { "{", """{"Token":"","Endpoint":"http://127.0.0.1/kkt"}""", """{"Token":"secret"}""" })
            {
                File.WriteAllText(Config.GetConfigPath(), json);
                Assert.Null(Config.GetConfig());
            }
            File.WriteAllText(Config.GetConfigPath(), """{"Token":"secret","Endpoint":"http://127.0.0.1/kkt"}""");
            Assert.Equal("secret", Config.GetConfig().Token);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
