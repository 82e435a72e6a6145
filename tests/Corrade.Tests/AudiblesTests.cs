using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Chat that the agent hears (the stand-in grid's "chat" happening), each handed to the audible of
/// its type: local chat is logged, an object's owner-say is logged or run as a command.
/// </summary>
[Collection("Running")]
public class AudiblesTests(RunningCorrade corrade)
{
    private const string Box = "f1000000-0000-4000-8000-000000000001";

    /// <summary>
    /// A listener for one command reply and the callback URL that reaches it.
    /// </summary>
    public static (HttpListener Listener, string URL) Callback()
    {
        var port = Start.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return (listener, WebUtility.UrlEncode($"http://127.0.0.1:{port}/"));
    }

    /// <summary>
    /// The reply posted to the listener within the time, else null.
    /// </summary>
    public static async Task<string> Reply(Task<HttpListenerContext> context, int milliseconds = 20000)
    {
        if (await Task.WhenAny(context, Task.Delay(milliseconds)) != context) return null;
        using var reader = new StreamReader((await context).Request.InputStream);
        var reply = await reader.ReadToEndAsync();
        (await context).Response.Close();
        return reply;
    }

    [Theory]
    [InlineData("Normal")]
    [InlineData("Whisper")]
    [InlineData("Shout")]
    public async Task LocalChatIsLoggedForTheRegion(string type)
    {
        Assert.Equal("1", await corrade.Happen("chat", ("from", "Ann Lee"), ("type", type),
            ("message", $"{type} hello from Ann")));
        Assert.Contains($"Ann Lee (Fully) : {type} hello from Ann",
            await DialogsTests.Logged($"{type} hello from Ann", "Local", "Stand-in Region.txt"));
    }

    [Theory]
    [InlineData("Debug")]
    [InlineData("StartTyping")]
    [InlineData("StopTyping")]
    [InlineData("RegionSayTo")]
    public async Task ChatThatOnlyNotifiesIsNotLogged(string type)
    {
        await corrade.Happen("chat", ("from", "Ann Lee"), ("type", type), ("to", "Corrade Resident"),
            ("message", $"{type} from Ann"));
        await corrade.Happen("chat", ("from", "Ann Lee"), ("message", $"After {type} from Ann"));
        Assert.DoesNotContain($": {type} from Ann",
            await DialogsTests.Logged($"After {type} from Ann", "Local", "Stand-in Region.txt"));
    }

    [Fact]
    public async Task OwnerSayIsLoggedForTheObjectAndNotHeardByOthers()
    {
        Assert.Equal("0", await corrade.Happen("chat", ("from", "Stand-in Box"), ("owner", "Ann Lee"), ("type", "OwnerSay"),
            ("message", "Box to Ann")));
        Assert.Equal("1", await corrade.Happen("chat", ("from", "Stand-in Box"), ("type", "OwnerSay"),
            ("message", "Box says hello")));
        Assert.Contains("Stand-in Box : Box says hello",
            await DialogsTests.Logged("Box says hello", "OwnerSay", $"{Box}.txt"));
    }

    [Theory]
    [InlineData("OwnerSay")]
    [InlineData("RegionSayTo")]
    public async Task AnObjectSayingACommandRunsItAndAWrongPasswordRunsNothing(string type)
    {
        var (listener, url) = Callback();
        using (listener)
        {
            var context = listener.GetContextAsync();
            await corrade.Happen("chat", ("from", "Shelf"), ("type", type), ("to", "Corrade Resident"),
                ("message", $"command=version&group=MyGroup&password=wrong&callback={url}"));
            Assert.Null(await Reply(context, 1000));
            await corrade.Happen("chat", ("from", "Shelf"), ("type", type), ("to", "Corrade Resident"),
                ("message", $"command=version&group=MyGroup&password=mypassword&callback={url}"));
            Assert.Contains("command=version", await Reply(context));
        }
    }
}
