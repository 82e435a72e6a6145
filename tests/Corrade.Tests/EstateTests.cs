using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static Corrade.Tests.ParcelTests;

namespace Corrade.Tests;

/// <summary>
/// The estate and region commands in "Stand-in Region", whose estate Bob Stone owns and Corrade
/// Resident manages.
/// </summary>
[Collection("Running")]
public class EstateTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Gina = "6a000000-0000-4000-8000-000000000001";
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";
    private const string Dan = "3c4d5e6f-7081-4293-a4b5-c6d7e8f90a12";
    private const string Eve = "4d5e6f70-8192-43a4-b5c6-d7e8f90a1b23";

    private async Task<string[]> Data(string command, params (string, string)[] arguments) =>
        ParcelTests.Data(await corrade.Command(command, arguments));

    [Fact]
    public async Task EstateTeleportUsersHomeSendsTheAvatarOutOfTheEstate()
    {
        Assert.Contains("Dan Field", await Data("getavatarpositions", ("entity", "region")));
        Assert.Empty(await Data("estateteleportusershome", ("avatars", "Dan Field")));
        Assert.True(await Start.Until(() =>
            !Data("getavatarpositions", ("entity", "region")).Result.Contains("Dan Field")));
    }

    [Fact]
    public async Task GetEstateBanListNamesTheBannedAndWhoBannedThem()
    {
        var bans = await Data("getestatebanlist");
        Assert.Equal([Eve, "Eve Black", Bob, "Bob Stone"], bans.Take(4));
        Assert.Equal("0001-01-01T00:00:00.000000Z", bans[5]);
    }

    [Fact]
    public async Task GetEstateCovenantAnswersTheEstatesCovenant()
    {
        Assert.Equal(["c0000000-0000-4000-8000-000000000001", "Stand-in Estate", Bob, "1704067200"],
            await Data("getestatecovenant"));
    }

    [Fact]
    public async Task GetEstateInfoDataAnswersTheEstatesSettings()
    {
        Assert.Equal(["EstateName", "Stand-in Estate", "EstateID", "101"],
            await Data("getestateinfodata", ("data", "EstateName,EstateID")));
    }

    [Fact]
    public async Task GetMapAvatarPositionsCountsTheAvatarsOnTheMap()
    {
        var items = (await Data("getmapavatarpositions")).Chunk(3).ToList();
        Assert.Contains(["1", "", "<104, 120, 0>"], items);
    }

    [Fact]
    public async Task SetEstateListBansAndUnbans()
    {
        Assert.Equal("True", (await corrade.Command("setestatelist", ("type", "Ban"), ("action", "add"),
            ("firstname", "Dan"), ("lastname", "Field")))["success"]);
        Assert.True(await Start.Until(() => Data("getestatebanlist").Result.Contains(Dan)));
        await corrade.Command("setestatelist", ("type", "Ban"), ("action", "remove"), ("agent", Dan));
        Assert.True(await Start.Until(() => !Data("getestatebanlist").Result.Contains(Dan)));
        Assert.Equal("unknown estate list", (await corrade.Command("setestatelist", ("type", "Friends")))["error"]);
    }

    [Fact]
    public async Task GetAvatarPositionsListsTheRegionOrOneParcel()
    {
        Assert.Contains("Ann Lee", await Data("getavatarpositions", ("entity", "region")));
        var parcel = await Data("getavatarpositions", ("entity", "parcel"), ("position", "<100, 120, 20>"));
        Assert.Equal(["Ann Lee", Ann, "<100, 120, 25>"], parcel);
        Assert.Equal("unknown entity", (await corrade.Command("getavatarpositions"))["error"]);
    }

    [Fact]
    public async Task GetConnectedRegionsNamesTheCurrentRegion()
    {
        Assert.Equal(["Stand-in Region"], await Data("getconnectedregions"));
    }

    [Fact]
    public async Task GetLandResourcesInfoAnswersWhatTheScriptsUse()
    {
        Assert.Equal(["AvailableMemory", "65536", "UsedMemory", "128", "AvailableURLs", "64", "UsedURLs", "2"],
            await Data("getlandresourcesinfo", ("position", "<32, 32, 20>")));
    }

    [Fact]
    public async Task GetRegionParcelsBoundingBoxListsEachParcelsCorners()
    {
        var boxes = (await Data("getregionparcelsboundingbox")).Chunk(2).ToList();
        Assert.Contains(["<0, 0, 0>", "<64, 64, 0>"], boxes);
        Assert.Contains(["<0, 128, 0>", "<256, 256, 0>"], boxes);
    }

    [Fact]
    public async Task GetRegionTerrainHeightsAnswersTheEightCornerValues()
    {
        var heights = await Data("getregionterrainheights");
        Assert.Equal(8, heights.Length);
        Assert.All(heights, height => float.Parse(height, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task SetRegionTerrainHeightsChangesOnlyTheValuesGiven()
    {
        var before = await Data("getregionterrainheights");
        Assert.Equal("True", (await corrade.Command("setregionterrainheights", ("data", "12.5,,22")))["success"]);
        Assert.True(await Start.Until(() => Data("getregionterrainheights").Result
            .SequenceEqual(new[] { "12.5", before[1], "22" }.Concat(before.Skip(3)))));
    }

    [Fact]
    public async Task GetTerrainHeightStartsAtTheSouthWestCornersHeight()
    {
        var heights = await Data("getterrainheight", ("southwest", "<0, 0, 0>"), ("northeast", "<1, 1, 0>"));
        Assert.Equal(4, heights.Length);
        Assert.Equal((await Data("getregionterrainheights"))[0], heights[0]);
    }

    [Fact]
    public async Task SetRegionTerrainTexturesReplacesTheGivenTextures()
    {
        var before = await Data("getregionterraintextures");
        Assert.Equal(4, before.Length);
        const string texture = "e3000000-0000-4000-8000-000000000001";
        Assert.Equal("True", (await corrade.Command("setregionterraintextures", ("data", $",{texture}")))["success"]);
        Assert.True(await Start.Until(() => Data("getregionterraintextures").Result
            .SequenceEqual(new[] { before[0], texture, before[2], before[3] })));
    }

    [Fact]
    public async Task GetRegionTopListsTheTopScriptsAndColliders()
    {
        var scripts = (await Data("getregiontop", ("type", "Scripts"))).Chunk(7).ToList();
        Assert.Equal(["2.5", "Busy Fountain", "b1000000-0000-4000-8000-000000000001", "Corrade Resident"],
            scripts.Single(task => task[1] == "Busy Fountain").Take(4));
        var colliders = (await Data("getregiontop", ("type", "Colliders"))).Chunk(7).ToList();
        Assert.Equal(["7", "Bumper"], colliders.Single().Take(2));
        Assert.Equal(["2.5", "0.5"], (await Data("getregiontop", ("type", "Scripts"), ("amount", "2"))).Chunk(7).Select(task => task[0]));
        Assert.Equal("unknown top type", (await corrade.Command("getregiontop", ("type", "Avatars")))["error"]);
    }

    [Fact]
    public async Task ReturnPrimitivesReturnsAnAgentsObjectsFromAParcelOrTheEstate()
    {
        var others = int.Parse((await Data("getparceldata", ("position", "<40, 200, 20>"), ("data", "OtherPrims")))[1]);
        Assert.Equal("True", (await corrade.Command("returnprimitives", ("entity", "parcel"), ("agent", Gina),
            ("position", "<40, 200, 20>")))["success"]);
        Assert.True(await Start.Until(() => Data("getparceldata", ("position", "<40, 200, 20>"), ("data", "OtherPrims"))
            .Result[1] == (others - 1).ToString()));

        Assert.Contains("Dan's Crate", await Data("getparcelobjectsresourcedetaildata", ("position", "<30, 230, 20>"), ("data", "Name")));
        Assert.Equal("True", (await corrade.Command("returnprimitives", ("entity", "estate"), ("agent", Dan),
            ("type", "ReturnScripted")))["success"]);
        Assert.True(await Start.Until(() => !Data("getparcelobjectsresourcedetaildata", ("position", "<30, 230, 20>"),
            ("data", "Name")).Result.Contains("Dan's Crate")));
        Assert.Equal("unknown entity", (await corrade.Command("returnprimitives", ("agent", Dan)))["error"]);
    }

    [Fact]
    public async Task CreateTreePlantsATreeOnTheParcel()
    {
        var total = int.Parse((await Data("getparceldata", ("position", "<20, 20, 20>"), ("data", "TotalPrims")))[1]);
        Assert.Equal("True", (await corrade.Command("createtree", ("position", "<20, 20, 21>"), ("type", "Oak"),
            ("scale", "<2, 3, 4>"), ("rotation", "<0, 0, 1, 0>")))["success"]);
        Assert.True(await Start.Until(() => Data("getparceldata", ("position", "<20, 20, 20>"), ("data", "TotalPrims"))
            .Result[1] == (total + 1).ToString()));
        Assert.Equal(["Scale", "<2, 3, 4>", "Rotation", "<0, 0, 1, 0>"], await Data("getprimitivedata",
            ("item", "Oak"), ("range", "256"), ("data", "Scale,Rotation")));
        Assert.Equal(["PCode", "NewTree", "State", "1"], await Data("getprimitiveshapedata",
            ("item", "Oak"), ("range", "256"), ("data", "PCode,State")));
        Assert.Equal("unknown tree type",
            (await corrade.Command("createtree", ("position", "<20, 20, 21>"), ("type", "Cactus")))["error"]);
    }

    [Fact]
    public async Task RegionSettingsAreTaken()
    {
        Assert.Equal("True", (await corrade.Command("setregiondebug", ("scripts", "false")))["success"]);
        Assert.Equal("True", (await corrade.Command("setregionterrainvariables", ("waterheight", "21")))["success"]);
        Assert.Equal("True", (await corrade.Command("simulatorpause"))["success"]);
        Assert.Equal("region not found", (await corrade.Command("simulatorpause", ("region", "Nowhere")))["error"]);
    }

    [Fact]
    public async Task EstateCommandsNeedEstatePowers()
    {
        Assert.Equal("changed", await corrade.Happen("estatemanager", ("region", "Stand-in Region"),
            ("agent", Self), ("manager", "false")));
        try
        {
            foreach (var command in new[] { "getestateinfodata", "setregionterrainheights", "getregiontop", "setestatelist" })
                Assert.Equal("no estate powers for command", (await corrade.Command(command))["error"]);
        }
        finally
        {
            await corrade.Happen("estatemanager", ("region", "Stand-in Region"), ("agent", Self), ("manager", "true"));
        }
    }
}
