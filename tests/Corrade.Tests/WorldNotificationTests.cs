using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The notifications of the simulator, the estate and movement, each subscribed with `notify` and
/// caused in the stand-in grid: most by a teleport to "Second Region" and back home, which each
/// test that makes it undoes.
/// </summary>
[Collection("Running")]
public class WorldNotificationTests(RunningCorrade corrade)
{
    private const string Self = "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51";
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Home = "<128, 128, 25>";

    private Task<Dictionary<string, string>> TeleportTo(string region, string position) =>
        corrade.Command("teleport", ("entity", "region"), ("region", region), ("position", position));

    private Task Away() => TeleportTo("Second Region", "<10, 10, 25>");

    private async Task BackHome()
    {
        await corrade.Command("stand");
        await TeleportTo("Stand-in Region", Home);
    }

    /// <summary>
    /// The notification of a teleport away, or, with back, of the return home after it.
    /// </summary>
    private async Task<Dictionary<string, string>> ByTeleport(string type, bool back,
        Func<Dictionary<string, string>, bool> match = null)
    {
        try
        {
            if (back) await Away();
            return await corrade.By(type, () => back ? TeleportTo("Stand-in Region", Home) : Away(), match);
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task AgentDataTellsTheAgentsNameOnArrival()
    {
        var data = await ByTeleport("agentdata", false);
        Assert.Equal(("Corrade", "Resident", Self), (data["firstname"], data["lastname"], data["id"]));
    }

    [Fact]
    public async Task AvatarsTellsTheAvatarsThatAppearOnArrival()
    {
        var data = await ByTeleport("avatars", true, d => d["id"] == Ann);
        Assert.Equal(("appear", "Ann", "Lee", "Stand-in Region", "Avatar"),
            (data["action"], data["firstname"], data["lastname"], data["region"], data["entity"]));
    }

    [Fact]
    public async Task CAPSTellsTheEventQueueOfTheNewRegionStarting()
    {
        var data = await ByTeleport("CAPS", false, d => d["action"] == "start");
        Assert.Equal("Second Region", data["region"]);
    }

    [Fact]
    public async Task CoarseTellsTheAvatarsOnTheMapOfTheNewRegion()
    {
        var data = await ByTeleport("coarse", true);
        Assert.Equal("Stand-in Region", data["region"]);
        Assert.Contains("Ann Lee", new CSV(data["new"]).ToArray());
    }

    [Fact]
    public async Task CrossingAndSimConnectTellTheChangeOfRegion()
    {
        var crossing = await ByTeleport("crossing", false);
        Assert.Equal(("changed", "Stand-in Region", "Second Region"), (crossing["action"], crossing["old"], crossing["new"]));
        var connected = await ByTeleport("simconnect", false, d => d["action"] == "connected");
        Assert.Equal("Second Region", connected["name"]);
    }

    [Fact]
    public async Task PrimitivesTellTheObjectsThatAppearOnArrival()
    {
        var data = await ByTeleport("primitives", true, d => d["id"] == "f3000000-0000-4000-8000-000000000001");
        Assert.Equal(("appear", "Stand-in Region"), (data["action"], data["region"]));
    }

    [Fact]
    public async Task TeleportAndCameraTellTheArrival()
    {
        var teleport = await ByTeleport("teleport", false);
        Assert.Equal(("Finished", "Second Region", "<10, 10, 25>"),
            (teleport["status"], teleport["region"], teleport["position"]));
        var camera = await ByTeleport("camera", false);
        Assert.Equal("constraint", camera["action"]);
        Assert.False(string.IsNullOrEmpty(camera["data"]));
    }

    [Fact]
    public async Task ParcelTellsTheParcelPropertiesTheGridSends()
    {
        var data = await corrade.By("parcel", () => corrade.Command("getparceldata", ("position", "<10, 10, 20>")),
            d => d["name"] == "Corrade Home");
        Assert.Equal(("4096", Self, "Stand-in Region"), (data["area"], data["owner"], data["region"]));
    }

    [Fact]
    public async Task ParcelMapTellsWhereEachParcelLies()
    {
        var data = await corrade.By("parcelmap", () => corrade.Command("getregionparcelsboundingbox"));
        Assert.Equal("Stand-in Region", data["region"]);
        Assert.Contains("Corrade Home", new CSV(data["parcelmap"]).ToArray());
    }

    [Fact]
    public async Task ParticlesTellTheSystemAnObjectStarts()
    {
        var data = await corrade.By("particles",
            () => corrade.Happen("particles", ("object", "f1000000-0000-4000-8000-000000000012"), ("pattern", "4"),
                ("count", "3")));
        Assert.Equal(("f1000000-0000-4000-8000-000000000012", "Stand-in Region"), (data["item"], data["region"]));
        Assert.Contains("PSYS_SRC_PATTERN, 4", data["data"]);
    }

    [Fact]
    public async Task TerseTellsTheAgentMoving()
    {
        try
        {
            var data = await corrade.By("terse", () => corrade.Command("walkto", ("position", "<128, 131, 25>")),
                d => d["id"] == Self);
            Assert.Equal(("Stand-in Region", "Avatar"), (data["region"], data["entity"]));
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task SitTellsTheSeatTakenAndLeft()
    {
        const string chair = "f3000000-0000-4000-8000-000000000001";
        try
        {
            var sat = await corrade.By("sit", () => corrade.Command("sit", ("item", chair)));
            Assert.Equal((Self, chair, "Stand-in Region"), (sat["agent"], sat["new"], sat["region"]));
            var stood = await corrade.By("sit", () => corrade.Command("stand"));
            Assert.Equal(chair, stood["old"]);
            Assert.False(stood.ContainsKey("new"));
        }
        finally
        {
            await BackHome();
        }
    }

    [Fact]
    public async Task EstateListTellsTheListsTheEstateSends()
    {
        var data = await corrade.By("estatelist", () => corrade.Command("getestateinfodata", ("data", "EstateName")),
            d => d["entity"] == "manager");
        Assert.Equal("101", data["estate"]);
        Assert.Contains(Self, new CSV(data["list"]).ToArray());
    }

    [Fact]
    public async Task StatisticsAndWindTellWhatTheRegionHolds()
    {
        var data = await corrade.By("statistics", () => Task.CompletedTask);
        var statistics = new CSV(data["statistics"]).ToArray().Chunk(2).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
        Assert.Equal(("Stand-in Region", 0), (data["region"], statistics["ChildAgents"]));
        Assert.True(statistics["Agents"] >= 2 && statistics["Objects"] > statistics["ScriptedObjects"] &&
                    statistics["ScriptedObjects"] >= 1 && statistics["ActiveScripts"] >= 0, data["statistics"]);
        Assert.Contains("<2, -1.5>", new CSV((await corrade.By("wind", () => Task.CompletedTask))["wind"]).ToArray());
    }

    [Theory]
    [InlineData("colliders")]
    [InlineData("scripts")]
    [InlineData("location")]
    public async Task PeriodicNotificationsComeOnTheirInterval(string type)
    {
        var data = await corrade.By(type, () => Task.CompletedTask);
        Assert.Equal("Stand-in Region", data["region"]);
    }

    [Fact]
    public async Task CollisionArrivesOverTCP()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, corrade.Ports.TCP);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes("group=MyGroup&password=mypassword&type=collision\n"));
        using var reader = new StreamReader(stream);
        // the subscription is in place once the server answers a command on the connection
        await stream.WriteAsync(Encoding.UTF8.GetBytes("command=version&group=MyGroup&password=mypassword\n"));
        await reader.ReadLineAsync();

        await corrade.Happen("collision", ("aggressor", "Ann Lee"), ("magnitude", "2.5"));
        using var timeout = new CancellationTokenSource(10000);
        Dictionary<string, string> data;
        do data = Notified.Parse(await reader.ReadLineAsync(timeout.Token) ?? string.Empty);
        while (data.GetValueOrDefault("notification") != "collision");
        Assert.Equal(("collision", Ann, Self, "2.5", "Bump"),
            (data["notification"], data["aggressor"], data["victim"], data["magnitude"], data["entity"]));
    }

    [Fact]
    public async Task AFailingURLDoesNotStopTheOthers()
    {
        const string dead = "http://127.0.0.1:1/dead";
        await corrade.Command("notify", ("action", "add"), ("type", "collision"), ("URL", dead));
        try
        {
            var data = await corrade.By("collision",
                () => corrade.Happen("collision", ("aggressor", "Ann Lee"), ("magnitude", "7")));
            Assert.Equal("7", data["magnitude"]);
        }
        finally
        {
            await corrade.Command("notify", ("action", "remove"), ("type", "collision"), ("URL", dead));
        }
    }
}
