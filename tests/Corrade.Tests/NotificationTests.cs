using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// A URL on this machine that notifications are posted to, keeping each posted form.
/// </summary>
public sealed class NotificationListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Channel<Dictionary<string, string>> _posted = Channel.CreateUnbounded<Dictionary<string, string>>();

    public NotificationListener()
    {
        var port = Start.FreePort();
        URL = $"http://127.0.0.1:{port}/notification";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Listen();
    }

    public string URL { get; }

    public static Dictionary<string, string> Parse(string message) =>
        message.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .GroupBy(pair => WebUtility.UrlDecode(pair[0]))
            .ToDictionary(pairs => pairs.Key,
                pairs => WebUtility.UrlDecode(pairs.First().ElementAtOrDefault(1) ?? string.Empty));

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream))
                await _posted.Writer.WriteAsync(Parse(await reader.ReadToEndAsync()));
            context.Response.Close();
        }
    }

    /// <summary>
    /// The first posted notification that matches, or null after the wait.
    /// </summary>
    public async Task<Dictionary<string, string>> Next(Func<Dictionary<string, string>, bool> match,
        int milliseconds = 10000)
    {
        using var timeout = new CancellationTokenSource(milliseconds);
        try
        {
            while (true)
            {
                var posted = await _posted.Reader.ReadAsync(timeout.Token);
                if (match(posted)) return posted;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}

/// <summary>
/// Notifications subscribed with "notify" (or over TCP) and caused in the stand-in grid or by a
/// command, each arriving with its fields; and the rules of their delivery.
/// </summary>
[Collection("Running")]
public class NotificationTests(RunningCorrade corrade)
{
    private const string Self = "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51";
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Rae = "6b000000-0000-4000-8000-000000000002";
    private readonly HttpClient _http = new();

    /// <summary>
    /// Runs a command as OtherGroup, the group allowed the notifications MyGroup is not.
    /// </summary>
    private async Task<Dictionary<string, string>> Other(string command, params (string, string)[] arguments)
    {
        var form = new[] { ("command", command), ("group", "OtherGroup"), ("password", "otherpassword") }
            .Concat(arguments).Select(pair => new KeyValuePair<string, string>(pair.Item1, pair.Item2));
        using var response = await _http.PostAsync($"http://127.0.0.1:{corrade.Ports.HTTP}/", new FormUrlEncodedContent(form));
        return NotificationListener.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Binds the notification to a new listener for MyGroup (or OtherGroup), runs the test and
    /// removes the binding again.
    /// </summary>
    private async Task Subscribed(string type, Func<NotificationListener, Task> test, bool other = false)
    {
        using var listener = new NotificationListener();
        (string, string)[] binding = [("action", "add"), ("type", type), ("URL", listener.URL)];
        Assert.Equal("True", (other ? await Other("notify", binding) : await corrade.Command("notify", binding))["success"]);
        try
        {
            await test(listener);
        }
        finally
        {
            binding[0] = ("action", "remove");
            if (other) await Other("notify", binding);
            else await corrade.Command("notify", binding);
        }
    }

    [Fact]
    public async Task CacheTellsOfARegionTheGridNamed()
    {
        await Subscribed("cache", async listener =>
        {
            // a region no other test names, so that it is new to the cache
            Assert.Equal("True", (await corrade.Command("getgridregiondata", ("region", "Far Region"),
                ("data", "Name")))["success"]);
            var cache = await listener.Next(n => n["notification"] == "cache");
            Assert.Equal("3c4d5e6f-7081-4293-a4b5-c6d7e8f90a1b", cache["key"]);
        });
    }

    [Fact]
    public async Task AlertCarriesTheMessageTheGridShowed()
    {
        await Subscribed("alert", async listener =>
        {
            await corrade.Happen("alert", ("agent", "Corrade Resident"), ("message", "Region restarting soon"));
            var alert = await listener.Next(n => n["notification"] == "alert");
            Assert.Equal("Region restarting soon", alert["message"]);
            Assert.Equal("alert", alert["type"]);
            Assert.True(alert.ContainsKey("time"));
        });
    }

    [Fact]
    public async Task FriendshipTellsOfOffersAnswersRightsAndEnds()
    {
        await Subscribed("friendship", async listener =>
        {
            var session = await corrade.Happen("friendshipoffer", ("from", "Bob Stone"), ("to", "Corrade Resident"));
            var request = await listener.Next(n => n["action"] == "request");
            Assert.Equal(("Bob", "Stone", session), (request["firstname"], request["lastname"], request["session"]));

            await corrade.Happen("friendshipoffer", ("from", "Corrade Resident"), ("to", "Eve Black"));
            await corrade.Happen("friendshipanswer", ("agent", "Eve Black"), ("to", "Corrade Resident"), ("accept", "true"));
            Assert.Equal("Eve", (await listener.Next(n => n["action"] == "response"))["firstname"]);
            await corrade.Happen("friendrights", ("agent", "Eve Black"), ("friend", "Corrade Resident"),
                ("rights", "CanSeeOnline,CanSeeOnMap"));
            var update = await listener.Next(n => n["action"] == "update");
            Assert.Equal(("Eve", "offline", "CanSeeOnline"), (update["firstname"], update["status"], update["rights"]));
            await corrade.Happen("friendshipend", ("agent", "Eve Black"), ("friend", "Corrade Resident"));
            Assert.Equal("Black", (await listener.Next(n => n["action"] == "termination"))["lastname"]);
        });
    }

    [Fact]
    public async Task DisplayNameTellsTheOldAndTheNewName()
    {
        await Subscribed("displayname", async listener =>
        {
            await corrade.Happen("displayname", ("agent", "Pat Listener"), ("name", "Patty"));
            var changed = await listener.Next(n => n["firstname"] == "Pat");
            Assert.Equal(("Pat Listener", "Patty", "False"), (changed["old"], changed["new"], changed["default"]));
        });
    }

    [Fact]
    public async Task SoundTellsWhichObjectPlayedWhat()
    {
        const string box = "f1000000-0000-4000-8000-000000000001";
        var sound = Guid.NewGuid().ToString();
        await Subscribed("sound", async listener =>
        {
            await corrade.Happen("sound", ("object", box), ("sound", sound), ("gain", "0.5"));
            var heard = await listener.Next(n => n["asset"] == sound);
            Assert.Equal(("trigger", box, Self, "Stand-in Region", "0.5"),
                (heard["entity"], heard["item"], heard["owner"], heard["region"], heard["gain"]));
        }, other: true);
    }

    [Fact]
    public async Task DirectoryCarriesTheResultsOfAQuery()
    {
        await Subscribed("directory", async listener =>
        {
            var query = (await corrade.Command("directoryquery", ("type", "place"), ("name", "Commons")))["data"];
            var found = await listener.Next(n => n["id"] == query);
            Assert.Equal("place", found["entity"]);
            Assert.Contains("Commons", found["data"]);
        });
    }

    [Fact]
    public async Task GroupOperationTellsOfAGroupTheAgentCreated()
    {
        await Subscribed("groupoperation", async listener =>
        {
            var group = (await corrade.Command("creategroup", ("target", "Notified Group")))["data"];
            var created = await listener.Next(n => n["action"] == "create");
            Assert.Equal((group, "True"), (created["group"], created["success"]));
        });
    }

    [Fact]
    public async Task MembershipTellsOfAMemberWhoJoined()
    {
        await Subscribed("membership", async listener =>
        {
            await corrade.Command("invite", ("firstname", "Rae"), ("lastname", "Listener"));
            await corrade.Happen("groupinviteaccepted", ("agent", Rae), ("group", ParcelTests.MyGroup));
            await corrade.Command("getmembers");
            var joined = await listener.Next(n => n["firstname"] == "Rae");
            Assert.Equal(("joined", "MyGroup", "Listener"), (joined["action"], joined["group"], joined["lastname"]));
        });
    }

    [Fact]
    public async Task SoftBanTellsOfABanAdded()
    {
        await Subscribed("softban", async listener =>
        {
            // the note at Pat's place in the list is Pat's, though the name before it is not found
            await corrade.Command("ban", ("action", "ban"), ("avatars", "No Body,Pat Listener"), ("soft", "True"),
                ("note", "unheard,too loud"));
            var banned = await listener.Next(n => n["firstname"] == "Pat");
            Assert.Equal(("added", "MyGroup", "too loud"), (banned["action"], banned["group"], banned["note"]));
        });
    }

    [Fact]
    public async Task InventoryTellsOfAnOffer()
    {
        await Subscribed("inventory", async listener =>
        {
            // the same offer as the inventory tests make, so that their list of offers reads alike
            var item = await corrade.Happen("inventoryoffer", ("agent", Self), ("from", Ann), ("name", "Offered Card"),
                ("type", "Notecard"));
            var offer = await listener.Next(n => n["item"] == item);
            Assert.Equal(("offer", Ann, "Ann Lee", "Notecard"), (offer["action"], offer["agent"], offer["name"], offer["asset"]));
        });
    }

    [Fact]
    public async Task StoreTellsOfItemsAddedRenamedAndRemoved()
    {
        await Subscribed("store", async listener =>
        {
            await corrade.Command("createlandmark", ("name", "Notified Mark"));
            var added = await listener.Next(n => n["name"] == "Notified Mark");
            Assert.Equal(("add", "False"), (added["action"], added["folder"]));
            await corrade.Command("renameitem", ("item", "Notified Mark"), ("name", "Renamed Mark"));
            Assert.Equal(added["item"], (await listener.Next(n => n["name"] == "Renamed Mark" && n["action"] == "update"))["item"]);
            await corrade.Command("removeitem", ("item", added["item"]));
            Assert.Equal("remove", (await listener.Next(n => n["item"] == added["item"] && n["action"] != "add"))["action"]);
        });
    }

    [Fact]
    public async Task ChatterboxTellsOfAvatarsJoiningAndLeavingAConference()
    {
        await Subscribed("chatterbox", async listener =>
        {
            var session = (await corrade.Command("conference", ("action", "create"), ("avatars", "Ann Lee")))["data"]
                .Split(',')[3];
            await corrade.Happen("chatsessionjoin", ("agent", "Pat Listener"), ("session", session));
            var joined = await listener.Next(n => n["session"] == session);
            Assert.Equal(("joined", "6b000000-0000-4000-8000-000000000001"), (joined["entity"], joined["agent"]));
            await corrade.Happen("chatsessionleave", ("agent", "Ann Lee"), ("session", session));
            var parted = await listener.Next(n => n["session"] == session);
            Assert.Equal(("parted", Ann), (parted["entity"], parted["agent"]));
        });
    }

    [Fact]
    public async Task HeartbeatBeatsWhileSubscribed()
    {
        await Subscribed("heartbeat", async listener =>
        {
            var beat = await listener.Next(n => n["notification"] == "heartbeat");
            Assert.Contains("Uptime", new CSV(beat["data"]).ToArray());
        });
    }

    [Fact]
    public async Task LogsArriveOverTcpAndHttp()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, corrade.Ports.TCP);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes("group=OtherGroup&password=otherpassword&type=logs\n"));
        using var reader = new StreamReader(stream);
        await Task.Delay(500);
        await corrade.Command("nosuchcommand");
        using var timeout = new CancellationTokenSource(10000);
        Dictionary<string, string> log;
        do log = NotificationListener.Parse(await reader.ReadLineAsync(timeout.Token));
        while (log.GetValueOrDefault("notification") != "logs");
        Assert.Equal("Corrade", log["entity"]);
        Assert.False(string.IsNullOrEmpty(log["message"]));
        // over HTTP, whose delivery writes a log line of its own, and the program keeps running
        await Subscribed("logs", async listener =>
        {
            await corrade.Command("nosuchcommand");
            Assert.NotNull(await listener.Next(n => n["notification"] == "logs" && n["entity"] == "Corrade"));
        }, true);
        Assert.Equal("pong", (await corrade.Command("ping"))["data"]);
    }

    [Fact]
    public async Task MqttTellsOfAMessageOnASubscribedTopic()
    {
        var port = Start.FreePort();
        using var broker = new MQTTnet.Server.MqttServerFactory().CreateMqttServer(
            new MQTTnet.Server.MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        await Subscribed("MQTT", async listener =>
        {
            var session = (await corrade.Command("MQTT", ("action", "subscribe"), ("host", "127.0.0.1"),
                ("port", port.ToString()), ("topic", "notified/in"), ("type", "RawMessage")))["data"];
            try
            {
                using var client = new MQTTnet.MqttClientFactory().CreateMqttClient();
                await client.ConnectAsync(new MQTTnet.MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
                Dictionary<string, string> message = null;
                Assert.True(await Start.Until(() =>
                {
                    MQTTnet.MqttClientExtensions.PublishStringAsync(client, "notified/in", "hello there").Wait();
                    return (message = listener.Next(n => n["id"] == session, 200).Result) is not null;
                }, 10000));
                Assert.Equal(("MyGroup", "notified/in", "hello there"), (message["group"], message["topic"], message["payload"]));
            }
            finally
            {
                await corrade.Command("MQTT", ("action", "unsubscribe"), ("session", session));
            }
        }, other: true);
    }

    [Fact]
    public async Task AFailingUrlDoesNotStopTheOthersAndAGroupThatDidNotSubscribeGetsNothing()
    {
        using var unsubscribed = new NotificationListener();
        await Other("notify", ("action", "add"), ("type", "command"), ("URL", unsubscribed.URL));
        const string dead = "http://127.0.0.1:1/dead";
        await corrade.Command("notify", ("action", "add"), ("type", "alert"), ("URL", dead));
        try
        {
            await Subscribed("alert", async listener =>
            {
                await corrade.Happen("alert", ("agent", "Corrade Resident"), ("message", "Delivered anyway"));
                Assert.Equal("Delivered anyway", (await listener.Next(n => n["notification"] == "alert"))["message"]);
                Assert.Null(await unsubscribed.Next(n => n["notification"] == "alert", 1000));
            });
        }
        finally
        {
            await corrade.Command("notify", ("action", "remove"), ("type", "alert"), ("URL", dead));
            await Other("notify", ("action", "remove"), ("type", "command"), ("URL", unsubscribed.URL));
        }
    }
}

/// <summary>
/// A program of its own, stopped and started again in the same directory.
/// </summary>
[Collection("Running")]
public class NotificationRestartTests
{
    /// <summary>
    /// The friend tracker maps the agent's friends a minute after the start, so this runs a
    /// program of its own and waits past that minute for the online friend Ann Lee.
    /// </summary>
    [Fact]
    public async Task TrackerTellsWhereAFriendIsOnTheMap()
    {
        var before = System.IO.Directory.GetCurrentDirectory();
        System.IO.Directory.SetCurrentDirectory(Start.Configure("secret", out var ports));
        using var listener = new NotificationListener();
        using var cancellation = new CancellationTokenSource();
        var run = Program.Run(cancellation.Token);
        try
        {
            using var http = new HttpClient();
            Assert.True(await Start.Until(() => http.PostAsync($"http://127.0.0.1:{ports.HTTP}/",
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "command", "notify" }, { "group", "MyGroup" }, { "password", "mypassword" },
                        { "action", "add" }, { "type", "tracker" }, { "URL", listener.URL }
                    })).ContinueWith(post => post.IsCompletedSuccessfully &&
                                             post.Result.Content.ReadAsStringAsync().Result.Contains("success=True"))
                .Result));
            var tracker = await listener.Next(n => n["notification"] == "tracker", 90000);
            Assert.NotNull(tracker);
            Assert.Equal(("add", "Ann", "Lee", "Stand-in Region"),
                (tracker["action"], tracker["firstname"], tracker["lastname"], tracker["region"]));
        }
        finally
        {
            cancellation.Cancel();
            await run;
            System.IO.Directory.SetCurrentDirectory(before);
        }
    }

    private static async Task<bool> Notify(Start.Ports ports, string url)
    {
        using var http = new HttpClient();
        try
        {
            using var response = await http.PostAsync($"http://127.0.0.1:{ports.HTTP}/", new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    { "command", "notify" }, { "group", "MyGroup" }, { "password", "mypassword" },
                    { "action", "add" }, { "type", "login,logindata" }, { "URL", url }
                }));
            return NotificationListener.Parse(await response.Content.ReadAsStringAsync())
                .GetValueOrDefault("success") == "True";
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    [Fact]
    public async Task BindingsAreKeptAcrossARestartAndTheLoginIsNotified()
    {
        var before = System.IO.Directory.GetCurrentDirectory();
        System.IO.Directory.SetCurrentDirectory(Start.Configure("secret", out var ports));
        try
        {
            using var listener = new NotificationListener();
            using (var first = new CancellationTokenSource())
            {
                var run = Program.Run(first.Token);
                Assert.True(await Start.Until(() => Notify(ports, listener.URL).Result));
                first.Cancel();
                await run;
            }

            using var second = new CancellationTokenSource();
            var again = Program.Run(second.Token);
            // the login and its data are posted at once, so either may arrive first
            Dictionary<string, string> login = null, data = null;
            await listener.Next(n =>
            {
                if (n["notification"] == "logindata") data = n;
                else if (n.GetValueOrDefault("status") == "Success") login = n;
                return login is not null && data is not null;
            }, 30000);
            second.Cancel();
            await again;
            Assert.Equal(("login", "login"), (login["notification"], login["action"]));
            Assert.Equal(("Corrade", "Resident", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"),
                (data["firstname"], data["lastname"], data["id"]));
        }
        finally
        {
            System.IO.Directory.SetCurrentDirectory(before);
        }
    }

}
