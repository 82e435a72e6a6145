using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// One running program, logged in to its own stand-in grid, that the command and notification
/// tests of the "Running" collection share: commands go to its HTTP server as the group MyGroup,
/// and happenings go to the stand-in grid.
/// </summary>
public sealed class RunningCorrade : IAsyncLifetime
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly HttpClient _http = new();
    private Task<int> _run;

    /// <summary>
    /// The free ports the program's grid and servers were given.
    /// </summary>
    public Start.Ports Ports { get; private set; }

    public async Task InitializeAsync()
    {
        System.IO.Directory.SetCurrentDirectory(Start.Configure("secret", out var ports));
        Ports = ports;
        _run = Program.Run(_cancellation.Token);
        Assert.True(await Start.Until(() =>
            Start.Lines("OpenMetaverseSlidingAppender").Any(l => l.Contains("Logged in Corrade Resident"))));
        Assert.True(await Start.Until(() => Command("ping").Result.GetValueOrDefault("data") == "pong"));
    }

    public async Task DisposeAsync()
    {
        _cancellation.Cancel();
        await _run;
    }

    /// <summary>
    /// Sends a command as the group MyGroup and returns the URL-decoded reply.
    /// </summary>
    public async Task<Dictionary<string, string>> Command(string command, params (string Key, string Value)[] arguments)
    {
        var form = new[] { ("command", command), ("group", "MyGroup"), ("password", "mypassword") }
            .Concat(arguments).Select(pair => new KeyValuePair<string, string>(pair.Item1, pair.Item2));
        try
        {
            using var response = await _http.PostAsync($"http://127.0.0.1:{Ports.HTTP}/", new FormUrlEncodedContent(form));
            return (await response.Content.ReadAsStringAsync()).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]),
                    pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? string.Empty));
        }
        catch (HttpRequestException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Posts a grid-side happening to the stand-in grid and returns its reply.
    /// </summary>
    public async Task<string> Happen(string happening, params (string Key, string Value)[] fields)
    {
        var form = new[] { ("happening", happening) }.Concat(fields)
            .Select(pair => new KeyValuePair<string, string>(pair.Item1, pair.Item2));
        using var response = await _http.PostAsync($"http://127.0.0.1:{Ports.Grid}/", new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }
}

[CollectionDefinition("Running")]
public class RunningCollection : ICollectionFixture<RunningCorrade>
{
}

[Collection("Running")]
public class CommandPathTests(RunningCorrade corrade)
{
    [Fact]
    public async Task PingAnswersPongAndAnUnknownCommandGetsNoReply()
    {
        var reply = await corrade.Command("ping");
        Assert.Equal("True", reply["success"]);
        Assert.Equal("pong", reply["data"]);
        Assert.Equal("version", (await corrade.Command("version"))["command"]);
        Assert.Empty(await corrade.Command("nosuchcommand"));
    }
}
