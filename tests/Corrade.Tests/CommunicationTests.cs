using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

[Collection("Running")]
public class CommunicationTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";

    [Theory]
    [InlineData("avatar", "agent", Ann)]
    [InlineData("local", "channel", "0")]
    [InlineData("group", "target", "MyGroup")]
    [InlineData("region", "message", "to everyone here")]
    [InlineData("estate", "message", "to everyone in the estate")]
    public async Task TellSaysAMessageToTheEntity(string entity, string key, string value)
    {
        Assert.Equal("True", (await corrade.Command("tell", ("entity", entity), ("message", "hello"), (key, value)))["success"]);
    }

    [Theory]
    [InlineData("moon", "unknown entity")]
    [InlineData("conference", "no session specified")]
    [InlineData("avatar", "agent not found")]
    public async Task TellRejectsWhatItCannotReach(string entity, string error)
    {
        Assert.Equal(error, (await corrade.Command("tell", ("entity", entity), ("message", "hello")))["error"]);
    }

    [Fact]
    public async Task TellToAConferenceNeedsAnOpenSession()
    {
        Assert.Equal("session not found", (await corrade.Command("tell", ("entity", "conference"), ("message", "hello"),
            ("session", Ann)))["error"]);
    }

    [Fact]
    public async Task BatchTellReturnsTheAvatarsItCouldNotReach()
    {
        Assert.Equal("Nobody Here", (await corrade.Command("batchtell", ("entity", "avatar"), ("message", "hello"),
            ("item", "Ann Lee,Nobody Here")))["data"]);
    }

    [Fact]
    public async Task AConferenceCreatedIsListedWithItsMembers()
    {
        var created = (await corrade.Command("conference", ("action", "create"), ("avatars", "Ann Lee,Nobody Here")))["data"]
            .Split(',');
        Assert.Equal(["name", "Corrade Resident", "session"], created[..3]);
        Assert.Contains(created[3], (await corrade.Command("conference", ("action", "list")))["data"]);
        Assert.Equal($"Corrade Resident,7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51,Ann Lee,{Ann}",
            (await corrade.Command("conference", ("action", "detail"), ("session", created[3])))["data"]);
        Assert.Equal($"AvatarKey,{Ann},IsModerator,False", (await corrade.Command("getconferencememberdata",
            ("session", created[3]), ("agent", Ann), ("data", "AvatarKey,IsModerator")))["data"]);
        Assert.Equal($"AvatarKey,7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51,AvatarKey,{Ann}", (await corrade.Command(
            "getconferencemembersdata", ("session", created[3]), ("data", "AvatarKey")))["data"]);
        Assert.Equal("no avatars found",
            (await corrade.Command("conference", ("action", "create"), ("avatars", "Nobody Here")))["error"]);
    }

    [Theory]
    [InlineData("getconferencememberdata")]
    [InlineData("getconferencemembersdata")]
    public async Task ConferenceMemberDataNeedsAKnownSession(string command)
    {
        Assert.Equal("no session specified", (await corrade.Command(command, ("agent", Ann)))["error"]);
        Assert.Equal("session not found",
            (await corrade.Command(command, ("agent", Ann), ("session", Ann)))["error"]);
    }

    [Fact]
    public async Task ProcessOfflineMessagesFetchesTheKeptMessages()
    {
        (string, string)[] message = [("from", "Ann Lee"), ("to", "Corrade Resident"), ("message", "while away")];
        Assert.Equal("1", await corrade.Happen("offlinemessage", message));
        Assert.Equal("True", (await corrade.Command("processofflinemessages"))["success"]);
        Assert.Equal("1", await corrade.Happen("offlinemessage", message));
    }
}
