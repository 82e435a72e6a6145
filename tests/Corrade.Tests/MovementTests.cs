using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The movement commands against the stand-in grid. The agent starts in "Stand-in Region" at
/// &lt;128, 128, 25&gt;; a test that moves it brings it back there.
/// </summary>
[Collection("Running")]
public class MovementTests(RunningCorrade corrade)
{
    private const string Home = "<128, 128, 25>";

    private Task<Dictionary<string, string>> TeleportTo(string region, string position)
    {
        return corrade.Command("teleport", ("entity", "region"), ("region", region), ("position", position));
    }

    private async Task BackHome()
    {
        await corrade.Command("stand");
        await TeleportTo("Stand-in Region", Home);
    }

    [Fact]
    public async Task FlyStartsAndStopsAndGetTellsIt()
    {
        Assert.Equal("True", (await corrade.Command("fly", ("action", "start")))["success"]);
        Assert.Equal("True", (await corrade.Command("fly", ("action", "get")))["data"]);
        await corrade.Command("fly", ("action", "stop"));
        Assert.Equal("False", (await corrade.Command("fly", ("action", "get")))["data"]);
    }

    [Fact]
    public async Task RunIsEnabledAndDisabled()
    {
        await corrade.Command("run", ("action", "enable"));
        Assert.Equal("True", (await corrade.Command("run", ("action", "get")))["data"]);
        await corrade.Command("run", ("action", "disable"));
        Assert.Equal("False", (await corrade.Command("run", ("action", "get")))["data"]);
    }

    [Fact]
    public async Task CrouchAndJumpStartAndStop()
    {
        Assert.Equal("True", (await corrade.Command("crouch", ("action", "start")))["success"]);
        Assert.Equal("True", (await corrade.Command("crouch", ("action", "stop")))["success"]);
        Assert.Equal("True", (await corrade.Command("jump", ("action", "start")))["success"]);
        Assert.Equal("True", (await corrade.Command("jump", ("action", "stop")))["success"]);
    }

    [Fact]
    public async Task AnActionTheCommandDoesNotKnowIsRefused()
    {
        foreach (var command in new[] { "fly", "run", "crouch", "jump", "autopilot" })
        {
            var reply = await corrade.Command(command, ("action", "sideways"));
            Assert.Equal("False", reply["success"]);
            Assert.Equal("unknown action", reply["error"]);
        }
    }

    [Fact]
    public async Task SitSeatsTheAgentOnTheObjectAndStandGetsItUp()
    {
        try
        {
            Assert.Equal("True", (await corrade.Command("sit", ("item", "f3000000-0000-4000-8000-000000000001")))["success"]);
            var seat = await corrade.Command("getavatarseat", ("firstname", "Corrade"), ("lastname", "Resident"));
            Assert.Equal("f3000000-0000-4000-8000-000000000001", seat["data"]);
            Assert.Equal("True", (await corrade.Command("stand"))["success"]);
            seat = await corrade.Command("getavatarseat", ("firstname", "Corrade"), ("lastname", "Resident"));
            Assert.Equal("object not found", seat["error"]);
        }
        finally
        {
            await corrade.Command("stand");
        }
    }

    [Fact]
    public async Task SitRefusesATakenSeatAndAnUnknownObject()
    {
        var taken = await corrade.Command("sit", ("item", "f3000000-0000-4000-8000-000000000002"), ("timeout", "2000"));
        Assert.Equal("could not sit", taken["error"]);
        Assert.Equal("primitive not found",
            (await corrade.Command("sit", ("item", "f3000000-0000-4000-8000-0000000000ff")))["error"]);
        Assert.Equal("no item specified", (await corrade.Command("sit"))["error"]);
    }

    [Fact]
    public async Task RelaxSitsOnTheGround()
    {
        try
        {
            Assert.Equal("True", (await corrade.Command("relax"))["success"]);
            var walk = await corrade.Command("walkto", ("position", "<128, 134, 25>"), ("duration", "1500"));
            Assert.Equal("timeout reaching destination", walk["error"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task TeleportMovesTheAgentToTheRegion()
    {
        try
        {
            Assert.Equal("True", (await TeleportTo("Second Region", "<10, 10, 25>"))["success"]);
            Assert.Equal("destination too close", (await TeleportTo("Second Region", "<10, 10, 25>"))["error"]);
            Assert.Equal("True", (await TeleportTo("9e8d7c6b-5a49-4837-a261-504f3e2d1c0b", "<20, 20, 25>"))["success"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task TeleportToALandmarkGoesWhereTheLandmarkWasMade()
    {
        try
        {
            await TeleportTo("Second Region", "<40, 50, 25>");
            Assert.Equal("True", (await corrade.Command("createlandmark", ("name", "Second Spot")))["success"]);
            await BackHome();
            Assert.Equal("True", (await corrade.Command("teleport", ("entity", "landmark"),
                ("item", "/My Inventory/Landmarks/Second Spot")))["success"]);
            Assert.Equal("destination too close", (await TeleportTo("Second Region", "<40, 50, 25>"))["error"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task TeleportRefusesAnUnknownRegionOrEntity()
    {
        Assert.Equal("region not found", (await corrade.Command("teleport", ("entity", "region"), ("region", "Nowhere"),
            ("position", Home), ("timeout", "1000")))["error"]);
        Assert.Equal("unknown entity", (await corrade.Command("teleport", ("entity", "moon")))["error"]);
    }

    [Fact]
    public async Task GoHomeTeleportsToTheHomeRegion()
    {
        try
        {
            await TeleportTo("Second Region", "<30, 30, 25>");
            Assert.Equal("True", (await corrade.Command("gohome"))["success"]);
            Assert.Equal("destination too close", (await TeleportTo("Stand-in Region", Home))["error"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task WalkToReachesThePositionOrRunsOutOfTime()
    {
        try
        {
            Assert.Equal("True", (await corrade.Command("walkto", ("position", "<128, 138, 25>")))["success"]);
            var far = await corrade.Command("walkto", ("position", "<128, 250, 25>"), ("duration", "500"));
            Assert.Equal("timeout reaching destination", far["error"]);
            Assert.Equal("invalid position", (await corrade.Command("walkto"))["error"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task FlyToReachesAPositionAboveAndOneUpAndAcross()
    {
        try
        {
            Assert.Equal("True", (await corrade.Command("flyto", ("position", "<128, 128, 40>")))["success"]);
            Assert.Equal("True", (await corrade.Command("flyto", ("position", "<140, 136, 52>"),
                ("duration", "8000")))["success"]);
        }
        finally
        {
            await corrade.Command("fly", ("action", "stop"));
            await BackHome();
        }
    }

    [Fact]
    public async Task AutopilotWalksTheAgentThere()
    {
        try
        {
            Assert.Equal("True",
                (await corrade.Command("autopilot", ("action", "start"), ("position", "<128, 133, 25>")))["success"]);
            Assert.True(await Start.Until(() =>
                TeleportTo("Stand-in Region", "<128, 133, 25>").Result.GetValueOrDefault("error") ==
                "destination too close", 10000));
            Assert.Equal("invalid position", (await corrade.Command("autopilot", ("action", "start")))["error"]);
        }
        finally
        {
            await corrade.Command("autopilot", ("action", "stop"));
            await BackHome();
        }
    }

    [Fact]
    public async Task TurnToFacesAPosition()
    {
        Assert.Equal("True", (await corrade.Command("turnto", ("position", "<100, 120, 25>")))["data"]);
        Assert.Equal("invalid position", (await corrade.Command("turnto"))["error"]);
    }

    [Fact]
    public async Task LureOffersATeleportThatTheAgentCanTake()
    {
        Assert.Equal("True", (await corrade.Command("lure", ("firstname", "Bob"), ("lastname", "Stone"),
            ("message", "Come over")))["success"]);
        Assert.Equal("Stand-in Region", await corrade.Happen("acceptlure", ("agent", "Bob Stone")));
        Assert.Equal("agent not found",
            (await corrade.Command("lure", ("firstname", "No"), ("lastname", "Body")))["error"]);
    }

    [Fact]
    public async Task BatchLureOffersEachNamedAgentAndSkipsTheUnknown()
    {
        var reply = await corrade.Command("batchlure", ("avatars", "Bob Stone,No Body"));
        Assert.Equal("Bob Stone", reply["data"]);
        Assert.Equal("Stand-in Region", await corrade.Happen("acceptlure", ("agent", "Bob Stone")));
    }

    [Fact]
    public async Task RequestLureAsksAnAgentForATeleport()
    {
        Assert.Equal("True",
            (await corrade.Command("requestlure", ("agent", "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5")))["success"]);
        Assert.Equal("agent not found", (await corrade.Command("requestlure"))["error"]);
    }

    [Fact]
    public async Task GetTeleportLuresListsTheTeleportsOffered()
    {
        var session = await corrade.Happen("lure", ("agent", "Ann Lee"), ("message", "Visit me"));
        Assert.True(await Start.Until(() =>
            corrade.Command("getteleportlures").Result.GetValueOrDefault("data", "").Contains(session)));
        Assert.Contains("Ann,lastname,Lee,agent,1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5",
            (await corrade.Command("getteleportlures"))["data"]);
    }

    [Fact]
    public async Task SetMovementDataChangesWhatGetMovementDataReads()
    {
        try
        {
            Assert.Equal("True", (await corrade.Command("setmovementdata", ("data", "AlwaysRun,True")))["success"]);
            Assert.Equal("AlwaysRun,True", (await corrade.Command("getmovementdata", ("data", "AlwaysRun")))["data"]);
        }
        finally
        {
            await corrade.Command("run", ("action", "disable"));
        }
    }

    [Fact]
    public async Task NudgeMovesTheAgentALittle()
    {
        try
        {
            await BackHome();
            for (var i = 0; i < 6; ++i)
                Assert.Equal("True", (await corrade.Command("nudge", ("direction", "left")))["success"]);
            Assert.Equal("True", (await TeleportTo("Stand-in Region", Home))["success"]);
            Assert.Equal("unknown direction", (await corrade.Command("nudge", ("direction", "sideways")))["error"]);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task TurnRotatesTheBody()
    {
        await corrade.Command("turnto", ("position", "<200, 128, 25>"));
        Assert.Equal("True", (await corrade.Command("turn", ("direction", "left"), ("radians", "3.14159265")))["success"]);
        var rotation = (await corrade.Command("getmovementdata", ("data", "BodyRotation")))["data"];
        Assert.Matches(@"^BodyRotation,""<0, 0, (0\.99|1)", rotation);
        Assert.Equal("invalid angle provided", (await corrade.Command("turn", ("direction", "left")))["error"]);
    }
}
