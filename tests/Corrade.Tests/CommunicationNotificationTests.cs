using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The communication notifications (instant messages, chat, group chat, invitations and notices),
/// each subscribed with `notify` and caused by the stand-in grid's "im" or "chat" happening.
/// </summary>
[Collection("Running")]
public class CommunicationNotificationTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Eve = "4d5e6f70-8192-43a4-b5c6-d7e8f90a1b23";
    private const string Jon = "6a000000-0000-4000-8000-000000000004";
    private const string Lou = "6a000000-0000-4000-8000-000000000006";
    private const string Mia = "6a000000-0000-4000-8000-000000000007";
    private const string Box = "f1000000-0000-4000-8000-000000000001";
    private const string Lamp = "f1000000-0000-4000-8000-000000000011";
    private const string Shelf = "f1000000-0000-4000-8000-000000000014";

    private Task<string> IM(params (string, string)[] fields) =>
        corrade.Happen("im", [("to", "Corrade Resident"), .. fields]);

    private Task<string> Chat(params (string, string)[] fields) => corrade.Happen("chat", fields);

    [Fact]
    public async Task MessageTellsWhoSentWhat()
    {
        var data = await corrade.By("message", () => IM(("from", "Eve Black"), ("message", "Notified hello from Eve")),
            n => n["message"] == "Notified hello from Eve");
        Assert.Equal((Eve, "Eve", "Black"), (data["agent"], data["firstname"], data["lastname"]));
    }

    [Fact]
    public async Task RegionTellsOfAMessageWithoutASession()
    {
        var data = await corrade.By("region", () => IM(("from", "Eve Black"), ("message", "Region hello from Eve"),
            ("session", "00000000-0000-0000-0000-000000000000")), n => n["message"] == "Region hello from Eve");
        Assert.Equal((Eve, "Eve", "Black", "Stand-in Region"),
            (data["agent"], data["firstname"], data["lastname"], data["region"]));
    }

    [Fact]
    public async Task ConferenceTellsTheSessionItsNameAndTheSpeaker()
    {
        var session = (await corrade.Command("conference", ("action", "create"), ("avatars", "Lou Member")))["data"]
            .Split(',')[3];
        var data = await corrade.By("conference", () => IM(("from", "Lou Member"), ("dialog", "SessionSend"),
            ("session", session), ("message", "Notified conference hello")), n => n["session"] == session);
        Assert.Equal((Lou, "Lou", "Member", "Notified conference hello", "Corrade Resident"),
            (data["agent"], data["firstname"], data["lastname"], data["message"], data["name"]));
    }

    [Fact]
    public async Task GroupTellsOfGroupChat()
    {
        var data = await corrade.By("group", () => IM(("from", "Mia Member"), ("dialog", "SessionSend"),
            ("group", "MyGroup"), ("message", "Notified group hello")), n => n["message"] == "Notified group hello");
        Assert.Equal((Mia, "Mia", "Member", "MyGroup"),
            (data["agent"], data["firstname"], data["lastname"], data["group"]));
    }

    [Fact]
    public async Task GroupChatReachesOnlyTheBindingsOfItsGroup()
    {
        using var other = new NotificationListener();
        using var http = new HttpClient();
        async Task<string> Other(string action) => await (await http.PostAsync($"http://127.0.0.1:{corrade.Ports.HTTP}/",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "command", "notify" }, { "group", "OtherGroup" }, { "password", "otherpassword" },
                { "action", action }, { "type", "group" }, { "URL", other.URL }
            }))).Content.ReadAsStringAsync();
        Assert.Equal("True", NotificationListener.Parse(await Other("add"))["success"]);
        try
        {
            var data = await corrade.By("group", () => IM(("from", "Mia Member"), ("dialog", "SessionSend"),
                ("group", "MyGroup"), ("message", "Only for MyGroup")), n => n["message"] == "Only for MyGroup");
            Assert.Equal("MyGroup", data["group"]);
            Assert.Null(await other.Next(n => n["notification"] == "group", 1000));
        }
        finally
        {
            await Other("remove");
        }
    }

    [Fact]
    public async Task ObjectIMTellsWhichObjectSentWhat()
    {
        var data = await corrade.By("objectim", () => IM(("from", "Ann's Lamp"), ("message", "Notified from the lamp")),
            n => n["message"] == "Notified from the lamp");
        Assert.Equal(("Ann's Lamp", Ann, Lamp), (data["name"], data["owner"], data["item"]));
    }

    [Fact]
    public async Task TypingTellsWhoStartedTypingInAMessageAndNearby()
    {
        var message = await corrade.By("typing", () => IM(("from", "Jon Member"), ("dialog", "StartTyping")),
            n => n["agent"] == Jon);
        Assert.Equal(("Jon", "Member", "start", "message"),
            (message["firstname"], message["lastname"], message["action"], message["entity"]));
        var local = await corrade.By("typing", () => Chat(("from", "Ann Lee"), ("type", "StopTyping")),
            n => n["agent"] == Ann);
        Assert.Equal(("Ann", "stop", "local", "Stand-in Region"),
            (local["firstname"], local["action"], local["entity"], local["region"]));
    }

    [Fact]
    public async Task LocalTellsWhoSaidWhatNearby()
    {
        var data = await corrade.By("local", () => Chat(("from", "Ann Lee"), ("type", "Shout"),
            ("message", "Notified shout from Ann")), n => n["message"] == "Notified shout from Ann");
        Assert.Equal((Ann, Ann, "Agent", "Shout", "Ann Lee", "Stand-in Region"),
            (data["item"], data["owner"], data["entity"], data["volume"], data["name"], data["region"]));
        Assert.Equal("Fully", data["audible"]);
    }

    [Fact]
    public async Task DebugTellsWhatWasSaidOnTheDebugChannel()
    {
        var data = await corrade.By("debug", () => Chat(("from", "Ann Lee"), ("type", "Debug"),
            ("message", "Notified debug from Ann")), n => n["message"] == "Notified debug from Ann");
        Assert.Equal(Ann, data["item"]);
        Assert.False(string.IsNullOrEmpty(data["position"]));
    }

    [Fact]
    public async Task OwnerSayTellsWhichObjectSaidWhat()
    {
        var data = await corrade.By("ownersay", () => Chat(("from", "Stand-in Box"), ("type", "OwnerSay"),
            ("message", "Notified owner-say")), n => n["message"] == "Notified owner-say");
        Assert.Equal(("Stand-in Box", Box, "Stand-in Region"), (data["name"], data["item"], data["region"]));
    }

    [Fact]
    public async Task RegionSayToTellsWhichObjectSaidWhatToTheAgent()
    {
        var data = await corrade.By("regionsayto", () => Chat(("from", "Shelf"), ("type", "RegionSayTo"),
            ("to", "Corrade Resident"), ("message", "Notified region-say-to")), n => n["message"] == "Notified region-say-to");
        Assert.Equal(("Shelf", Shelf, "Stand-in Region"), (data["name"], data["item"], data["region"]));
        Assert.Equal("7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51", data["owner"]);
    }

    [Fact]
    public async Task InviteTellsWhoInvitedToWhichGroup()
    {
        string session = null;
        var data = await corrade.By("invite", async () => session = await IM(("from", "Lou Member"),
            ("dialog", "GroupInvitation"), ("group", "ClosedGroup"), ("message", "Join us, says Lou")),
            n => n["firstname"] == "Lou");
        Assert.Equal((Lou, "Member", "ClosedGroup", session, "0"),
            (data["agent"], data["lastname"], data["group"], data["session"], data["fee"]));
    }

    [Fact]
    public async Task NoticeTellsTheSubjectAndTheMessage()
    {
        var data = await corrade.By("notice", () => IM(("from", "Mia Member"), ("dialog", "GroupNotice"),
            ("group", "MyGroup"), ("message", "Notified picnic|Sunday at noon")), n => n["subject"] == "Notified picnic");
        Assert.Equal((Mia, "Mia", "MyGroup", "Sunday at noon", "False"),
            (data["agent"], data["firstname"], data["group"], data["message"], data["attachment"]));
    }
}
