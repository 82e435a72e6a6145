using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Corrade.Serialization;
using MQTTnet;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The other commands (listcommands, listnotifications, notify, database, HTTP) through the
/// running program.
/// </summary>
[Collection("Running")]
public class OtherTests(RunningCorrade corrade)
{
    [Fact]
    public async Task ListCommandsNamesTheCommandsTheGroupMayRun()
    {
        var data = new CSV((await corrade.Command("listcommands"))["data"]).ToArray();
        Assert.Contains("ping", data);
        Assert.Contains("database", data);
        Assert.Contains("MQTT", data);
    }

    [Fact]
    public async Task ListNotificationsNamesTheGroupsNotificationsInTheProgram()
    {
        var data = new CSV((await corrade.Command("listnotifications"))["data"]).ToArray();
        Assert.Contains("command", data);
        Assert.DoesNotContain("MQTT", data);
    }

    [Fact]
    public async Task NotifyKeepsBindingsAndRefusesTypesTheGroupLacks()
    {
        const string url = "http://127.0.0.1:1/notify-test";
        Assert.Equal("True",
            (await corrade.Command("notify", ("action", "add"), ("type", "alert"), ("URL", url)))["success"]);
        Assert.Equal(["alert", url],
            new CSV((await corrade.Command("notify", ("action", "list"), ("type", "alert")))["data"]).ToArray());

        await corrade.Command("notify", ("action", "remove"), ("type", "alert"), ("URL", url));
        Assert.False((await corrade.Command("notify", ("action", "list"), ("type", "alert"))).ContainsKey("data"));

        var refused = await corrade.Command("notify", ("action", "add"), ("type", "alert,sound"), ("URL", url));
        Assert.Equal("notification not allowed", refused["error"]);
        Assert.Equal("sound", refused["data"]);
        Assert.Equal("unknown action", (await corrade.Command("notify", ("action", "nosuch")))["error"]);
    }

    [Fact]
    public async Task DatabaseRunsStatementsWithParametersInTheGroupsDatabase()
    {
        await corrade.Command("database", ("SQL", "CREATE TABLE IF NOT EXISTS pets (name TEXT, kind TEXT)"));
        var insert = await corrade.Command("database", ("SQL", "INSERT INTO pets VALUES (:name, :kind)"),
            ("data", "name,Rex,kind,dog's"));
        Assert.Equal("True", insert["success"]);
        var select = await corrade.Command("database", ("SQL", "SELECT name, kind FROM pets WHERE kind = :kind"),
            ("data", "kind,dog's"));
        Assert.Equal(["name", "Rex", "kind", "dog's"], new CSV(select["data"]).ToArray());

        var failed = await corrade.Command("database", ("SQL", "SELECT * FROM nosuchtable"));
        Assert.Equal("SQL execution failed", failed["error"]);
        Assert.Contains("nosuchtable", failed["data"]);
    }

    [Fact]
    public async Task LogsGetsAndSearchesTheGroupChatLog()
    {
        var file = System.IO.Path.Combine("Logs", "Chat", "Group", "5d6e7f80-91a2-4b3c-8d4e-5f6a7b8c9d0e.txt");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.AppendAllLines(file,
            ["01-02-2024 10:00:00 Logtest Resident : hello there", "01-02-2024 10:05:00 Other Resident : goodbye logtest"]);

        Assert.Equal("01-02-2024 10:00:00 Logtest Resident : hello there", (await corrade.Command("logs",
            ("entity", "group"), ("action", "get"), ("firstname", "logtest")))["data"]);
        Assert.Equal("01-02-2024 10:05:00 Other Resident : goodbye logtest", (await corrade.Command("logs",
            ("entity", "group"), ("action", "search"), ("data", "bye logtest$")))["data"]);
        Assert.Equal("no data provided",
            (await corrade.Command("logs", ("entity", "group"), ("action", "search")))["error"]);
    }

    [Fact]
    public async Task LogsGetFiltersByNameRegionAndDayFirstDate()
    {
        foreach (var (folder, line) in new[]
                 {
                     ("IM", "05-03-2024 10:00:00 Imtest Resident : early"),
                     ("IM", "13-12-2024 10:00:00 Imtest Resident : late"),
                     ("Local", "13-12-2024 10:00:00 Localtest Person (Say) : hello"),
                     ("Region", "13-12-2024 10:00:00 Test Region Regtest Resident : hi")
                 })
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine("Logs", "Chat", folder));
            System.IO.File.AppendAllLines(System.IO.Path.Combine("Logs", "Chat", folder, "logtest.txt"), [line]);
        }

        async Task<string> Get(string entity, params (string, string)[] filters) =>
            (await corrade.Command("logs", [("entity", entity), ("action", "get"), .. filters])).GetValueOrDefault("data");
        Assert.Equal("13-12-2024 10:00:00 Imtest Resident : late",
            await Get("message", ("firstname", "imtest"), ("from", "01-12-2024")));
        Assert.Equal("13-12-2024 10:00:00 Localtest Person (Say) : hello", await Get("local", ("lastname", "person")));
        Assert.Equal("13-12-2024 10:00:00 Test Region Regtest Resident : hi", await Get("region", ("region", "Test Region")));
    }

    [Fact]
    public async Task HTTPReachesAURLOnThisMachine()
    {
        var port = Start.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var credentials = Convert.FromBase64String(context.Request.Headers["Authorization"]!.Split(' ')[1]);
            var body = Encoding.UTF8.GetBytes(
                $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {Encoding.UTF8.GetString(credentials)}");
            context.Response.StatusCode = 201;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var reply = await corrade.Command("HTTP", ("action", "get"), ("type", "text"),
            ("URL", $"http://an%20user:p%40ss@127.0.0.1:{port}/page"));
        await served;
        // the credentials of the address reach the server unescaped
        Assert.Equal(["status", "201", "body", "GET /page an user:p@ss"], new CSV(reply["data"]).ToArray());

        Assert.Equal("no type provided", (await corrade.Command("HTTP", ("action", "get")))["error"]);
        Assert.Equal("unknown action",
            (await corrade.Command("HTTP", ("action", "fetch"), ("type", "text"), ("URL", "http://127.0.0.1:1/")))["error"]);
    }
}

/// <summary>
/// The MQTT command against a broker in the test: publish, and a subscription that runs the
/// commands published to its topic.
/// </summary>
[Collection("Running")]
public class MQTTTests(RunningCorrade corrade)
{
    [Fact]
    public async Task MQTTPublishesAndSubscribes()
    {
        var port = Start.FreePort();
        using var server = new MQTTnet.Server.MqttServerFactory().CreateMqttServer(
            new MQTTnet.Server.MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await server.StartAsync();
        using var client = new MQTTnet.MqttClientFactory().CreateMqttClient();
        var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
        client.ApplicationMessageReceivedAsync += e =>
        {
            received.Enqueue($"{e.ApplicationMessage.Topic} {e.ApplicationMessage.ConvertPayloadToString()}");
            return Task.CompletedTask;
        };
        await client.ConnectAsync(new MQTTnet.MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await client.SubscribeAsync("corrade/#");

        var published = await corrade.Command("MQTT", ("action", "publish"), ("host", "127.0.0.1"),
            ("port", port.ToString()), ("topic", "corrade/out"), ("payload", "hello"));
        Assert.Equal("True", published["success"]);
        Assert.True(await Start.Until(() => received.Contains("corrade/out hello")));

        var id = (await corrade.Command("MQTT", ("action", "subscribe"), ("host", "127.0.0.1"),
            ("port", port.ToString()), ("topic", "corrade/in"), ("execute", "true")))["data"];
        Assert.Equal([id, "127.0.0.1", "corrade/in"],
            new CSV((await corrade.Command("MQTT", ("action", "list")))["data"]).ToArray());
        Assert.True(await Start.Until(() =>
        {
            client.PublishStringAsync("corrade/in", "command=ping&group=MyGroup&password=mypassword").Wait();
            return received.Any(message => message.StartsWith("corrade/in ") && message.Contains("data=pong"));
        }, 10000));

        await corrade.Command("MQTT", ("action", "unsubscribe"), ("session", id));
        Assert.False((await corrade.Command("MQTT", ("action", "list"))).ContainsKey("data"));
        Assert.Equal("session not found",
            (await corrade.Command("MQTT", ("action", "unsubscribe"), ("session", id)))["error"]);
        Assert.Equal("no host provided", (await corrade.Command("MQTT", ("action", "publish")))["error"]);
    }
}
