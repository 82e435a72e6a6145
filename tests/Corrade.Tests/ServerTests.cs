using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Formatter;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Commands, refusals and the pushed "command" notification through each of the program's
/// servers, with plain clients.
/// </summary>
[Collection("Running")]
public class ServerTests(RunningCorrade corrade)
{
    private const string Version = "command=version&group=MyGroup&password=mypassword";

    private static Dictionary<string, string> Parse(string message) =>
        message.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => WebUtility.UrlDecode(pair[0]),
                pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? string.Empty));

    /// <summary>
    /// Takes messages until the version reply and the "command" notification of its end have come,
    /// the other side closes or ten seconds pass.
    /// </summary>
    private static async Task<List<Dictionary<string, string>>> VersionAndNotification(
        Func<CancellationToken, Task<string>> next)
    {
        using var timeout = new CancellationTokenSource(10000);
        var messages = new List<Dictionary<string, string>>();
        while (!(messages.Any(m => m.GetValueOrDefault("success") == "True" && m["command"] == "version") &&
                 messages.Any(m => m.GetValueOrDefault("notification") == "command" && m["action"] == "stop")))
        {
            var message = await next(timeout.Token);
            if (message is null)
                break;
            messages.Add(Parse(message));
        }

        return messages;
    }

    private static void AssertVersionAndNotification(List<Dictionary<string, string>> messages)
    {
        Assert.Contains(messages, m => m.GetValueOrDefault("success") == "True" && m["command"] == "version");
        Assert.Contains(messages, m => m.GetValueOrDefault("notification") == "command" &&
                                       m["command"] == "version" && m["action"] == "start");
    }

    [Fact]
    public async Task TcpAnswersALineAndPushesTheSubscribedNotification()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, corrade.Ports.TCP);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes($"group=MyGroup&password=mypassword&type=command\n{Version}\n"));
        using var reader = new StreamReader(stream);

        AssertVersionAndNotification(await VersionAndNotification(token => reader.ReadLineAsync(token).AsTask()));
    }

    [Fact]
    public async Task UdpAnswersADatagramAndPushesTheSubscribedNotification()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = new IPEndPoint(IPAddress.Loopback, corrade.Ports.UDP);
        async Task<string> Receive(CancellationToken token) =>
            Encoding.UTF8.GetString((await udp.ReceiveAsync(token)).Buffer);

        await udp.SendAsync(Encoding.UTF8.GetBytes("group=MyGroup&password=mypassword&type=command"), server);
        Assert.Equal("True", Parse(await Receive(CancellationToken.None))["success"]);
        await udp.SendAsync(Encoding.UTF8.GetBytes(Version), server);
        AssertVersionAndNotification(await VersionAndNotification(Receive));

        // without types the endpoint is unsubscribed
        await udp.SendAsync(Encoding.UTF8.GetBytes("group=MyGroup&password=mypassword"), server);
        Assert.Equal("", Parse(await Receive(CancellationToken.None))["type"]);
    }

    private static MqttClientOptions Mqtt(int port, string group, string password) =>
        new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).WithCredentials(group, password)
            .WithProtocolVersion(MqttProtocolVersion.V500).Build();

    [Fact]
    public async Task MqttRunsACommandPublishedOnTheGroupTopicAndPublishesTheNotification()
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        var received = Channel.CreateUnbounded<string>();
        client.ApplicationMessageReceivedAsync += e =>
            received.Writer.WriteAsync(e.ApplicationMessage.ConvertPayloadToString()).AsTask();
        await client.ConnectAsync(Mqtt(corrade.Ports.MQTT, "MyGroup", "mypassword"));
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("MyGroup/result")
            .WithTopicFilter("MyGroup/command").Build());
        await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("MyGroup").WithPayload(Version).Build());

        AssertVersionAndNotification(await VersionAndNotification(token => received.Reader.ReadAsync(token).AsTask()));
        await client.DisconnectAsync();
    }

    [Fact]
    public async Task WebSocketsAnswerAMessageAndPushTheNotificationOfThePath()
    {
        using var webSocket = new ClientWebSocket();
        await webSocket.ConnectAsync(
            new Uri($"ws://127.0.0.1:{corrade.Ports.WebSockets}/MyGroup/mypassword/command"), CancellationToken.None);
        await webSocket.SendAsync(Encoding.UTF8.GetBytes(Version), WebSocketMessageType.Text, true,
            CancellationToken.None);

        AssertVersionAndNotification(await VersionAndNotification(token => Receive(webSocket, token)));
        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    private static async Task<string> Receive(ClientWebSocket webSocket, CancellationToken token)
    {
        var buffer = new byte[65536];
        var count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await webSocket.ReceiveAsync(buffer.AsMemory(count), token);
            count += result.Count;
        } while (!result.EndOfMessage);

        return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, count);
    }

    [Fact]
    public async Task WrongPasswordUnknownGroupAndUnallowedNotificationAreRefusedOnEachTransport()
    {
        using var http = new HttpClient();
        foreach (var (group, password, type) in new[]
                 {
                     ("MyGroup", "wrong", "command"), ("NoGroup", "mypassword", "command"),
                     ("MyGroup", "mypassword", "logs")
                 })
        {
            // HTTP: no content for a bad group or password
            using (var response = await http.PostAsync($"http://127.0.0.1:{corrade.Ports.HTTP}/",
                       new StringContent($"command=version&group={group}&password={password}")))
            {
                Assert.Equal(type == "command" ? HttpStatusCode.NoContent : HttpStatusCode.OK, response.StatusCode);
            }

            // TCP: the connection is closed without an answer
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, corrade.Ports.TCP);
                await tcp.GetStream().WriteAsync(Encoding.UTF8.GetBytes(
                    $"group={group}&password={password}&type={type}\n{Version}\n"));
                using var reader = new StreamReader(tcp.GetStream());
                Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            }

            // WebSockets: the socket is closed without an answer
            using (var webSocket = new ClientWebSocket())
            {
                await webSocket.ConnectAsync(
                    new Uri($"ws://127.0.0.1:{corrade.Ports.WebSockets}/{group}/{password}/{type}"),
                    CancellationToken.None);
                await webSocket.SendAsync(Encoding.UTF8.GetBytes(Version), WebSocketMessageType.Text, true,
                    CancellationToken.None);
                using var timeout = new CancellationTokenSource(10000);
                try
                {
                    Assert.Null(await Receive(webSocket, timeout.Token));
                }
                catch (WebSocketException)
                {
                    /* closed without a close frame */
                }
            }

            // MQTT: a bad group or password is refused at connect, an unallowed notification at subscribe
            using (var client = new MqttClientFactory().CreateMqttClient())
            {
                if (type == "command")
                {
                    var connected = await client.ConnectAsync(Mqtt(corrade.Ports.MQTT, group, password));
                    Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, connected.ResultCode);
                }
                else
                {
                    await client.ConnectAsync(Mqtt(corrade.Ports.MQTT, group, password));
                    var subscribed = await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter($"{group}/{type}").Build());
                    Assert.Equal(MqttClientSubscribeResultCode.NotAuthorized, subscribed.Items.Single().ResultCode);
                }
            }

            // UDP: a bad group or password gets no answer, an unallowed notification a refusal
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await udp.SendAsync(Encoding.UTF8.GetBytes($"group={group}&password={password}&type={type}"),
                new IPEndPoint(IPAddress.Loopback, corrade.Ports.UDP));
            var answer = udp.ReceiveAsync();
            if (type == "command")
                Assert.NotSame(answer, await Task.WhenAny(answer, Task.Delay(1000)));
            else
                Assert.Equal("False", Parse(Encoding.UTF8.GetString((await answer).Buffer))["success"]);
        }
    }

    [Fact]
    public async Task ACallbackUrlReceivesTheCommandResult()
    {
        var port = Start.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var context = listener.GetContextAsync();

        // the program answers the command once the callback was delivered
        var reply = corrade.Command("version", ("callback", $"http://127.0.0.1:{port}/result"));

        var callback = await context.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("POST", callback.Request.HttpMethod);
        using var body = new StreamReader(callback.Request.InputStream);
        var posted = Parse(await body.ReadToEndAsync());
        callback.Response.Close();
        Assert.Equal(("version", "True", (await reply)["time"]), (posted["command"], posted["success"], posted["time"]));
    }
}

/// <summary>
/// The TCP server of a program of its own, outside the shared one's collection, as its start
/// empties the folder that the shared program runs in.
/// </summary>
public class TcpServerTests
{
    /// <summary>
    /// A program of its own, whose TCP server has the given setting and port (a free one by
    /// default), logged in and running the test.
    /// </summary>
    private static async Task TcpRun(string setting, Func<int, Task> test, int? port = null)
    {
        var directory = Start.Configure("secret", out var ports);
        var file = Path.Combine(directory, "CorradeConfiguration.xml");
        File.WriteAllText(file, File.ReadAllText(file).Replace($"<Port>{ports.TCP}</Port>",
            $"<Port>{port ?? ports.TCP}</Port>{setting}"));
        System.IO.Directory.SetCurrentDirectory(directory);
        using var cancellation = new CancellationTokenSource();
        var run = Program.Run(cancellation.Token);
        try
        {
            Assert.True(await Start.Until(() =>
                Start.Lines("OpenMetaverseSlidingAppender").Any(l => l.Contains("Logged in Corrade Resident"))));
            await test(port ?? ports.TCP);
        }
        finally
        {
            cancellation.Cancel();
            await run;
        }
    }

    [Fact]
    public async Task TcpWithDeflateAnswersCompressed()
    {
        await TcpRun("<Compression>Deflate</Compression>", async port =>
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, port);
            var stream = tcp.GetStream();
            await using var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true);
            await deflate.WriteAsync(
                Encoding.UTF8.GetBytes("group=MyGroup&password=mypassword\ncommand=version&group=MyGroup&password=mypassword\n"));
            await deflate.FlushAsync();
            using var reader = new StreamReader(new DeflateStream(stream, CompressionMode.Decompress, true));
            using var timeout = new CancellationTokenSource(10000);
            var reply = await reader.ReadLineAsync(timeout.Token);
            Assert.Contains("command=version&", reply);
            Assert.Contains("&success=True", reply);
        });
    }

    [Fact]
    public async Task ATcpPortInUseIsToldAsNotStarted()
    {
        var taken = new TcpListener(IPAddress.Loopback, Start.FreePort());
        taken.Start();
        await TcpRun("", async _ =>
        {
            Assert.True(await Start.Until(() => Start.Lines("CorradeSlidingAppender")
                .Any(l => l.Contains("Could not start TCP server"))));
            Assert.DoesNotContain(Start.Lines("CorradeSlidingAppender"), l => l.Contains("TCP server started"));
        }, ((IPEndPoint)taken.LocalEndpoint).Port);
        taken.Stop();
    }
}
