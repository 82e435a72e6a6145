using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Corrade;
using log4net;
using log4net.Appender;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Corrade.Tests;

/// <summary>
/// Runs the program's own start-up in a fresh directory against the stand-in grid.
/// </summary>
public static class Start
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
    }

    /// <summary>
    /// The ports a test configuration was given in place of the stubs' fixed ones.
    /// </summary>
    private static readonly HashSet<int> taken = new();

    public record Ports(int Grid, int HTTP, int TCP, int UDP, int MQTT, int WebSockets, int Nucleus);

    /// <summary>
    /// A directory holding the schemas beside the stubs' configuration, with the given password
    /// and a login URI and server ports that are free on this machine.
    /// </summary>
    public static string Directory(string password, out int httpPort) => Directory(password, out httpPort, out _);

    public static string Directory(string password, out int httpPort, out int gridPort) =>
        Directory(password, out httpPort, out gridPort, out _);

    /// <summary>
    /// The same, with Nucleus on a free loopback port and the code word "codeword".
    /// </summary>
    public static string Directory(string password, out int httpPort, out int gridPort, out int nucleusPort)
    {
        var directory = Configure(password, out var ports);
        (httpPort, gridPort, nucleusPort) = (ports.HTTP, ports.Grid, ports.Nucleus);
        return directory;
    }

    public static string Configure(string password, out Ports ports)
    {
        // The logs of a program that ran before are cleared, so a wait sees only the next one's.
        foreach (var memory in LogManager.GetRepository(typeof(Program).Assembly).GetAppenders().OfType<MemoryAppender>())
            memory.Clear();
        // One directory for every run of this process, emptied first: the schemas keep one path,
        // as NucleusConfiguration adds its schema to a static set by its path at each load.
        var directory = Path.Combine(Path.GetTempPath(), "corrade-tests", Environment.ProcessId.ToString());
        System.IO.Directory.SetCurrentDirectory(Path.GetTempPath());
        if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, true);
        System.IO.Directory.CreateDirectory(Path.Combine(directory, "Cache"));
        foreach (var schema in new[] { "CorradeConfiguration.xsd", "Nucleus.xsd" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, schema), Path.Combine(directory, schema));
        foreach (var schema in System.IO.Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Cache"), "*.xsd"))
            File.Copy(schema, Path.Combine(directory, "Cache", Path.GetFileName(schema)));
        // each a different port, never one an earlier run of this process had, so that no server
        // takes another's
        int Free(Func<int> free)
        {
            int port;
            while (!taken.Add(port = free())) { }
            return port;
        }

        ports = new Ports(Free(FreePort), Free(FreePort), Free(FreePort), Free(FreeUdpPort), Free(FreePort), Free(FreePort),
            Free(FreePort));
        var configuration = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
                "stubs", "CorradeConfiguration.xml"))
            .Replace("<Password>secret</Password>", $"<Password>{password}</Password>")
            .Replace("http://127.0.0.1:8002/", $"http://127.0.0.1:{ports.Grid}/")
            .Replace("http://127.0.0.1:8080/", $"http://127.0.0.1:{ports.HTTP}/")
            .Replace("<Port>8006</Port>", $"<Port>{ports.TCP}</Port>")
            .Replace("<Port>8007</Port>", $"<Port>{ports.UDP}</Port>")
            .Replace("<Port>1883</Port>", $"<Port>{ports.MQTT}</Port>")
            .Replace("ws://127.0.0.1:8088/", $"ws://127.0.0.1:{ports.WebSockets}/");
        File.WriteAllText(Path.Combine(directory, "CorradeConfiguration.xml"), configuration);
        File.WriteAllText(Path.Combine(directory, "NucleusConfiguration.xml"),
            // in the ordinary form, with a declaration
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<Configuration xmlns=\"urn:corrade-nucleus-schema\">" +
            $"<Prefix>http://127.0.0.1:{ports.Nucleus}/</Prefix><Enabled>true</Enabled><CodeWord>codeword</CodeWord></Configuration>");
        return directory;
    }

    public static string[] Lines(string appender)
    {
        var memory = LogManager.GetRepository(typeof(Program).Assembly).GetAppenders()
            .OfType<MemoryAppender>().FirstOrDefault(a => a.Name == appender);
        return memory?.GetEvents().Select(e => e.RenderedMessage).ToArray() ?? [];
    }

    public static async Task<bool> Until(Func<bool> condition, int milliseconds = 20000)
    {
        for (var waited = 0; waited < milliseconds; waited += 100)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }

        return condition();
    }
}

[Collection("Running")]
public class StartTests
{
    [Fact]
    public async Task StartLogsInToTheStandInGridAndStopsOnCancel()
    {
        System.IO.Directory.SetCurrentDirectory(Start.Directory("secret", out var httpPort));
        using var cancellation = new CancellationTokenSource();
        var run = Program.Run(cancellation.Token);

        Assert.True(await Start.Until(() =>
            Start.Lines("OpenMetaverseSlidingAppender").Any(l => l.Contains("Logged in Corrade Resident"))));
        Assert.Contains(Start.Lines("CorradeSlidingAppender"), l => l.Contains("Registering commands"));
        // a subscriber of login hears of the logout on the way out
        using var listener = new NotificationListener();
        using var http = new System.Net.Http.HttpClient();
        using (var bound = await http.PostAsync($"http://127.0.0.1:{httpPort}/", new System.Net.Http.StringContent(
                   $"command=notify&group=MyGroup&password=mypassword&action=add&type=login&URL={Uri.EscapeDataString(listener.URL)}")))
            Assert.Contains("success=True", await bound.Content.ReadAsStringAsync());

        cancellation.Cancel();
        Assert.Equal(0, await run);
        Assert.Contains(Start.Lines("CorradeSlidingAppender"), l => l.Contains("Service terminated gracefully"));
        Assert.Equal("", (await listener.Next(n => n["notification"] == "login" && n["action"] == "logout"))["item"]);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndTheRelogLoopCarriesOn()
    {
        System.IO.Directory.SetCurrentDirectory(Start.Directory("wrong", out _));
        using var cancellation = new CancellationTokenSource();
        var run = Program.Run(cancellation.Token);

        Assert.True(await Start.Until(() =>
            Start.Lines("CorradeSlidingAppender").Any(l => l.Contains("Failed to login : last"))));
        Assert.Contains(Start.Lines("OpenMetaverseSlidingAppender"),
            l => l.Contains("Invalid first name, last name or password"));
        Assert.False(run.IsCompleted);

        cancellation.Cancel();
        Assert.Equal(0, await run);
    }
}

public class WatcherTests
{
    /// <summary>
    /// The program itself, started from a folder of its own: the files it is built from are linked
    /// in, and the start copies only the executable, whose folder the watcher watches.
    /// </summary>
    [Fact]
    public async Task AnEditedConfigurationReachesTheRunningProgram()
    {
        var folder = Path.Combine(Path.GetTempPath(), "corrade-watched", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Path.Combine(folder, "Cache"));
        foreach (var entry in new DirectoryInfo(AppContext.BaseDirectory).GetFileSystemInfos())
            switch (entry.Name)
            {
                case "Corrade":
                    File.Copy(entry.FullName, Path.Combine(folder, entry.Name));
                    break;
                case "Cache":
                    foreach (var schema in ((DirectoryInfo)entry).GetFiles())
                        File.CreateSymbolicLink(Path.Combine(folder, "Cache", schema.Name), schema.FullName);
                    break;
                case "State" or "Logs" or "TestResults" or "CorradeConfiguration.xml" or "NucleusConfiguration.xml":
                    break;
                default:
                    File.CreateSymbolicLink(Path.Combine(folder, entry.Name), entry.FullName);
                    break;
            }

        var directory = Start.Configure("secret", out var ports);
        var configuration = File.ReadAllText(Path.Combine(directory, "CorradeConfiguration.xml"));
        File.WriteAllText(Path.Combine(folder, "CorradeConfiguration.xml"), configuration);
        using var program = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(folder, "Corrade")) { WorkingDirectory = folder, RedirectStandardOutput = true });
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        program.OutputDataReceived += (_, e) => output.Enqueue(e.Data);
        program.BeginOutputReadLine();
        try
        {
            using var http = new System.Net.Http.HttpClient();
            async Task<string> Ping(string password)
            {
                try
                {
                    using var reply = await http.PostAsync($"http://127.0.0.1:{ports.HTTP}/",
                        new System.Net.Http.StringContent($"command=ping&group=MyGroup&password={password}"));
                    return await reply.Content.ReadAsStringAsync();
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    return string.Empty;
                }
            }

            Assert.True(await Start.Until(() => Ping("mypassword").Result.Contains("pong"), 30000));
            using var listener = new NotificationListener();
            using (var bound = await http.PostAsync($"http://127.0.0.1:{ports.HTTP}/", new System.Net.Http.StringContent(
                       $"command=notify&group=MyGroup&password=mypassword&action=add&type=configuration&URL={Uri.EscapeDataString(listener.URL)}")))
                Assert.Contains("success=True", await bound.Content.ReadAsStringAsync());
            File.WriteAllText(Path.Combine(folder, "CorradeConfiguration.xml"),
                configuration.Replace("<Password>mypassword</Password>", "<Password>edited</Password>"));
            Assert.True(await Start.Until(() => Ping("edited").Result.Contains("pong"), 30000));
            Assert.DoesNotContain("pong", await Ping("mypassword"));
            // a change that leaves the groups, and so their HTTP clients, as they are
            File.WriteAllText(Path.Combine(folder, "CorradeConfiguration.xml"),
                configuration.Replace("<Password>mypassword</Password>", "<Password>edited</Password>")
                    .Replace("<MessageLogging>true</MessageLogging>", "<MessageLogging>false</MessageLogging>"));
            Assert.NotNull(await listener.Next(n => n["notification"] == "configuration" &&
                                                    n.GetValueOrDefault("key") == "MessageLogging", 10000));
            // edits that change several settings at once leave a WebSockets server that answers
            for (var edit = 0; edit < 6; edit++)
            {
                File.WriteAllText(Path.Combine(folder, "CorradeConfiguration.xml"),
                    configuration.Replace("<Password>mypassword</Password>", "<Password>edited</Password>")
                        .Replace("<MessageLogging>true</MessageLogging>", $"<MessageLogging>{(edit % 2 == 0 ? "true" : "false")}</MessageLogging>")
                        .Replace("<Update>1000</Update>", $"<Update>{2000 - edit % 2 * 1000}</Update>")
                        .Replace("<Behaviour>getsitid</Behaviour>", $"<Behaviour>{(edit % 2 == 0 ? "getstatus" : "getsitid")}</Behaviour>"));
                Assert.NotNull(await listener.Next(n => n["notification"] == "configuration" &&
                                                        n.GetValueOrDefault("key") == "MessageLogging", 10000));
            }

            async Task<string> Answer()
            {
                try
                {
                    using var webSocket = new System.Net.WebSockets.ClientWebSocket();
                    using var answered = new CancellationTokenSource(2000);
                    await webSocket.ConnectAsync(new Uri($"ws://127.0.0.1:{ports.WebSockets}/MyGroup/edited"), answered.Token);
                    await webSocket.SendAsync("command=ping&group=MyGroup&password=edited"u8.ToArray(),
                        System.Net.WebSockets.WebSocketMessageType.Text, true, answered.Token);
                    var reply = new byte[4096];
                    var received = await webSocket.ReceiveAsync(reply, answered.Token);
                    return System.Text.Encoding.UTF8.GetString(reply, 0, received.Count);
                }
                catch (Exception ex) when (ex is System.Net.WebSockets.WebSocketException or OperationCanceledException)
                {
                    return string.Empty;
                }
            }

            // the restarts of the last edit may still run
            var answer = string.Empty;
            for (var tries = 0; tries < 10 && !answer.Contains("pong"); tries++)
            {
                await Task.Delay(tries * 300);
                answer = await Answer();
            }

            Assert.Contains("pong", answer);
            // SIGTERM stops every server, the last one disposed included, and the program ends well
            System.Diagnostics.Process.Start("kill", $"-TERM {program.Id}")!.WaitForExit();
            await program.WaitForExitAsync(new CancellationTokenSource(30000).Token);
            Assert.Equal(0, program.ExitCode);
            Assert.Contains(output, l => l?.Contains("UDP server stopped") == true);
        }
        finally
        {
            program.Kill(true);
        }
    }
}
