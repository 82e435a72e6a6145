using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

[Collection("Running")]
public class SelfTests(RunningCorrade corrade)
{
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";

    private async Task<string> Get(string command) => (await corrade.Command(command, ("action", "get")))["data"];

    [Theory]
    [InlineData("away", "start", "stop")]
    [InlineData("busy", "start", "stop")]
    [InlineData("typing", "enable", "disable")]
    public async Task AStateStartedShowsUntilStopped(string command, string start, string stop)
    {
        await corrade.Command(command, ("action", start));
        Assert.Equal("True", await Get(command));
        await corrade.Command(command, ("action", stop));
        Assert.Equal("False", await Get(command));
    }

    [Fact]
    public async Task AgentAccessSetsAKnownRatingOnly()
    {
        await corrade.Command("agentaccess", ("action", "set"), ("access", "M"));
        Assert.Equal("M", await Get("agentaccess"));
        Assert.Equal("unknown agent access",
            (await corrade.Command("agentaccess", ("action", "set"), ("access", "X")))["error"]);
        await corrade.Command("agentaccess", ("action", "set"), ("access", "PG"));
    }

    [Fact]
    public async Task DisplayNameIsSetAndRemoved()
    {
        Assert.Equal("Corrade Resident", await Get("displayname"));
        await corrade.Command("displayname", ("action", "set"), ("name", "Corrado"));
        Assert.Equal("Corrado", await Get("displayname"));
        await corrade.Command("displayname", ("action", "remove"));
        Assert.Equal("Corrade Resident", await Get("displayname"));
    }

    [Fact]
    public async Task MuteAddsAnEntryOnceAndUnmuteRemovesIt()
    {
        (string, string)[] bob = [("type", "Resident"), ("agent", Bob)];
        Assert.Equal("True", (await corrade.Command("mute", [("action", "mute"), .. bob]))["success"]);
        Assert.Equal("mute entry already exists", (await corrade.Command("mute", [("action", "mute"), .. bob]))["error"]);
        Assert.Equal("True", (await corrade.Command("mute", [("action", "unmute"), .. bob]))["success"]);
        Assert.Equal("mute entry not found", (await corrade.Command("mute", [("action", "unmute"), .. bob]))["error"]);
    }

    [Fact]
    public async Task UnmuteByNameRemovesOnlyTheNamedEntry()
    {
        (string, string)[] spam = [("type", "ByName"), ("name", "Spam One")];
        Assert.Equal("True", (await corrade.Command("mute", [("action", "mute"), .. spam]))["success"]);
        Assert.Equal("mute entry not found",
            (await corrade.Command("mute", ("action", "unmute"), ("type", "ByName"), ("name", "Spam Two")))["error"]);
        Assert.Equal("True", (await corrade.Command("mute", [("action", "unmute"), .. spam]))["success"]);
    }

    [Fact]
    public async Task PayTakesAPositiveAmountToAKnownEntity()
    {
        Assert.Equal("True", (await corrade.Command("pay", ("entity", "avatar"), ("agent", Bob), ("amount", "10")))["success"]);
        Assert.Equal("invalid amount", (await corrade.Command("pay", ("entity", "avatar"), ("agent", Bob)))["error"]);
        Assert.Equal("unknown entity", (await corrade.Command("pay", ("entity", "moon"), ("amount", "10")))["error"]);
    }

    [Fact]
    public async Task SetCameraDataSetsTheCamera()
    {
        Assert.Equal("True", (await corrade.Command("setcameradata", ("data", "Far,64,Position,<1, 2, 3>")))["success"]);
    }

    [Fact]
    public async Task SetProfileDataChangesTheFieldsGiven()
    {
        Assert.Equal("True", (await corrade.Command("setprofiledata",
            ("data", "AboutText,A stand-in agent,SkillsText,Testing")))["success"]);
    }

    [Fact]
    public async Task SetHomeIsAllowedAtAnInfohub()
    {
        Assert.Equal("True", (await corrade.Command("sethome"))["success"]);
    }

    [Fact]
    public async Task ShootFiresTowardAPosition()
    {
        Assert.Equal("True", (await corrade.Command("shoot", ("position", "<130, 128, 25>")))["success"]);
    }

    [Fact]
    public async Task APickIsAddedThenDeletedOnce()
    {
        Assert.Equal("True", (await corrade.Command("addpick", ("name", "Self test pick")))["success"]);
        Assert.Equal("True", (await corrade.Command("deletepick", ("name", "Self test pick")))["success"]);
        Assert.Equal("pick not found", (await corrade.Command("deletepick", ("name", "Self test pick")))["error"]);
        Assert.Equal("empty pick name", (await corrade.Command("addpick"))["error"]);
    }

    [Fact]
    public async Task AClassifiedIsAddedWithATextureThenDeletedOnce()
    {
        Assert.Equal("inventory item not found",
            (await corrade.Command("addclassified", ("name", "Self test ad"), ("price", "50")))["error"]);
        Assert.Equal("True", (await corrade.Command("addclassified", ("name", "Self test ad"), ("price", "50"),
            ("item", "e1000000-0000-4000-8000-000000000079"), ("description", "For sale")))["success"]);
        Assert.Contains("Self test ad", (await corrade.Command("getavatarclassifieds",
            ("agent", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51")))["data"]);
        Assert.Equal("True", (await corrade.Command("deleteclassified", ("name", "Self test ad")))["success"]);
        Assert.Equal("classified not found", (await corrade.Command("deleteclassified", ("name", "Self test ad")))["error"]);
    }
}
