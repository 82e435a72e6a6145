using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Instant messages that other avatars and objects send the agent (the stand-in grid's "im"
/// happening), each handled by the dialog of its kind, or run as a command.
/// </summary>
[Collection("Running")]
public class DialogsTests(RunningCorrade corrade)
{
    private const string Eve = "4d5e6f70-8192-43a4-b5c6-d7e8f90a1b23";
    private const string Dan = "3c4d5e6f-7081-4293-a4b5-c6d7e8f90a12";
    private const string MyGroup = "5d6e7f80-91a2-4b3c-8d4e-5f6a7b8c9d0e";

    /// <summary>
    /// The text of a chat log once it holds the text, else what it holds after waiting.
    /// </summary>
    public static async Task<string> Logged(string text, params string[] path)
    {
        var file = Path.Combine(["Logs", "Chat", .. path]);
        await Start.Until(() => File.Exists(file) && File.ReadAllText(file).Contains(text));
        return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
    }

    private async Task<string[]> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        return reply.TryGetValue("data", out var data) ? new CSV(data).ToArray() : [];
    }

    [Fact]
    public async Task MessageFromAgentIsLoggedUnderTheSender()
    {
        await corrade.Happen("im", ("from", "Eve Black"), ("to", "Corrade Resident"), ("message", "Hello from Eve"));
        Assert.Contains("Eve Black : Hello from Eve", await Logged("Hello from Eve", "IM", $"{Eve}.txt"));
    }

    [Fact]
    public async Task SessionSendIsLoggedAsGroupChatOrAsAConference()
    {
        await corrade.Happen("im", ("from", "Gina Member"), ("to", "Corrade Resident"), ("dialog", "SessionSend"),
            ("group", "MyGroup"), ("message", "Group hello from Gina"));
        Assert.Contains("Gina Member : Group hello from Gina",
            await Logged("Group hello from Gina", "Group", $"{MyGroup}.txt"));

        var session = await corrade.Happen("im", ("from", "Hal Member"), ("to", "Corrade Resident"),
            ("dialog", "SessionSend"), ("session", "5e000000-0000-4000-8000-000000000001"),
            ("message", "Conference hello from Hal"));
        Assert.Contains("Hal Member : Conference hello from Hal",
            await Logged("Conference hello from Hal", "Conference", $"{session}.txt"));
        Assert.Contains(session, (await corrade.Command("conference", ("action", "list")))["data"]);
    }

    [Fact]
    public async Task FriendshipOfferIsListed()
    {
        // the offer of Bob Stone that FriendsTests expects as the only one
        var session = await corrade.Happen("im", ("from", "Bob Stone"), ("to", "Corrade Resident"),
            ("dialog", "FriendshipOffered"));
        Assert.Contains(session, (await corrade.Command("getfriendshiprequests"))["data"]);
    }

    [Fact]
    public async Task GroupInvitationIsTracked()
    {
        var session = await corrade.Happen("im", ("from", "Dan Field"), ("to", "Corrade Resident"),
            ("dialog", "GroupInvitation"), ("group", "ClosedGroup"), ("message", "Join us"));
        string[] invites = [];
        for (var i = 0; i < 50 && !invites.Contains(session); ++i, await Task.Delay(100))
            invites = await Data("getgroupinvites");
        var at = Array.IndexOf(invites, session);
        Assert.Equal(["firstname", "Dan", "lastname", "Field", "agent", Dan, "group", "ClosedGroup"],
            invites[(at - 11)..(at - 3)]);
    }

    [Fact]
    public async Task GroupNoticeIsTracked()
    {
        var session = await corrade.Happen("im", ("from", "Ivy Member"), ("to", "Corrade Resident"),
            ("dialog", "GroupNotice"), ("group", "MyGroup"), ("message", "Picnic|Saturday at noon"));
        string[] notices = [];
        for (var i = 0; i < 50 && !notices.Contains(session); ++i, await Task.Delay(100))
            notices = await Data("notice", ("action", "list"));
        var at = Array.IndexOf(notices, session);
        Assert.Equal(["firstname", "Ivy", "lastname", "Member", "message", "Saturday at noon", "session", session,
            "subject", "Picnic", "group", "MyGroup"], notices[(at - 7)..(at + 5)]);
    }

    [Fact]
    public async Task RequestTeleportIsListedAsALure()
    {
        var session = await corrade.Happen("im", ("from", "Dan Field"), ("to", "Corrade Resident"),
            ("dialog", "RequestTeleport"), ("message", "Come over"));
        Assert.True(await Start.Until(() =>
            corrade.Command("getteleportlures").Result.GetValueOrDefault("data", "").Contains(session)));
    }

    [Theory]
    [InlineData("MessageBox")]
    [InlineData("StartTyping")]
    [InlineData("StopTyping")]
    [InlineData("InventoryAccepted")]
    [InlineData("InventoryDeclined")]
    [InlineData("TaskInventoryAccepted")]
    [InlineData("TaskInventoryDeclined")]
    public async Task ADialogThatOnlyNotifiesIsNotLoggedAsAMessage(string dialog)
    {
        await corrade.Happen("im", ("from", "Jon Member"), ("to", "Corrade Resident"), ("dialog", dialog),
            ("message", $"{dialog} from Jon"));
        await corrade.Happen("im", ("from", "Jon Member"), ("to", "Corrade Resident"),
            ("message", $"After {dialog} from Jon"));
        var log = await Logged($"After {dialog} from Jon", "IM", "6a000000-0000-4000-8000-000000000004.txt");
        Assert.Contains($"After {dialog} from Jon", log);
        Assert.DoesNotContain($": {dialog} from Jon", log);
    }

    [Fact]
    public async Task AnObjectIMingACommandRunsItAndAWrongPasswordRunsNothing()
    {
        var (listener, url) = AudiblesTests.Callback();
        using (listener)
        {
            var context = listener.GetContextAsync();
            await corrade.Happen("im", ("from", "Workbench"), ("to", "Corrade Resident"),
                ("message", $"command=version&group=MyGroup&password=wrong&callback={url}"));
            Assert.Null(await AudiblesTests.Reply(context, 1000));
            await corrade.Happen("im", ("from", "Workbench"), ("to", "Corrade Resident"),
                ("message", $"command=version&group=MyGroup&password=mypassword&callback={url}"));
            Assert.Contains("command=version", await AudiblesTests.Reply(context));
        }
    }

    [Fact]
    public async Task AnObjectIMOfPlainTextIsLoggedUnderItsOwner()
    {
        await corrade.Happen("im", ("from", "Workbench"), ("to", "Corrade Resident"), ("message", "Workbench is ready"));
        Assert.Contains("Workbench : Workbench is ready",
            await Logged("Workbench is ready", "IM", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51.txt"));
    }

    [Fact]
    public async Task AMutedSenderIsIgnored()
    {
        (string, string)[] kim = [("type", "Resident"), ("agent", "6a000000-0000-4000-8000-000000000005")];
        Assert.Equal("True", (await corrade.Command("mute", [("action", "mute"), .. kim]))["success"]);
        try
        {
            await corrade.Happen("im", ("from", "Kim Member"), ("to", "Corrade Resident"), ("message", "Muted Kim"));
            await corrade.Happen("chat", ("from", "Kim Member"), ("message", "Muted Kim nearby"));
            await Task.Delay(1000);
        }
        finally
        {
            await corrade.Command("mute", [("action", "unmute"), .. kim]);
        }

        await corrade.Happen("im", ("from", "Kim Member"), ("to", "Corrade Resident"), ("message", "Unmuted Kim"));
        await corrade.Happen("chat", ("from", "Kim Member"), ("message", "Unmuted Kim nearby"));
        Assert.DoesNotContain(": Muted Kim",
            await Logged("Unmuted Kim", "IM", "6a000000-0000-4000-8000-000000000005.txt"));
        Assert.DoesNotContain("Muted Kim nearby",
            (await Logged("Unmuted Kim nearby", "Local", "Stand-in Region.txt")).Replace("Unmuted Kim nearby", ""));
    }
}
