using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The parcel commands against the parcels of "Stand-in Region" (4 metre squares): Corrade Home
/// (0-64, 0-64), Access Lot (64-128, 0-64), Deed Lot (128-192, 0-64), Ann's Sale Lot (192-256, 0-64),
/// Divide Lot (0-128, 64-128), Ann's Garden (128-256, 64-128) and the Commons (0-256, 128-256).
/// </summary>
[Collection("Running")]
public class ParcelTests(RunningCorrade corrade)
{
    internal const string Self = "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51";
    internal const string MyGroup = "5d6e7f80-91a2-4b3c-8d4e-5f6a7b8c9d0e";

    internal static string[] Data(Dictionary<string, string> reply) =>
        reply.TryGetValue("data", out var data) ? new CSV(data).ToArray() : [];

    private async Task<string[]> Parcel(string position, string data) =>
        Data(await corrade.Command("getparceldata", ("position", position), ("data", data)));

    [Fact]
    public async Task GetParcelDataAnswersTheParcelAtThePosition()
    {
        var reply = await corrade.Command("getparceldata", ("position", "<10, 10, 20>"), ("data", "Name,Area,OwnerID"));
        Assert.Equal("True", reply["success"]);
        Assert.Equal(["Name", "Corrade Home", "Area", "4096", "OwnerID", Self], Data(reply));
    }

    [Fact]
    public async Task GetParcelDwellAnswersTheParcelsDwell()
    {
        Assert.Equal(["12.5"], Data(await corrade.Command("getparceldwell", ("position", "<10, 10, 20>"))));
    }

    [Fact]
    public async Task GetParcelInfoDataAnswersByTheParcelsKey()
    {
        var reply = await corrade.Command("getparcelinfodata", ("parcel", "a1000000-0000-4000-8000-000000000001"),
            ("data", "Name,SimName,ActualArea"));
        Assert.Equal(["Name", "Corrade Home", "SimName", "Stand-in Region", "ActualArea", "4096"], Data(reply));
    }

    [Fact]
    public async Task GetRemoteParcelInfoDataFindsTheParcelAtAGlobalPosition()
    {
        var reply = await corrade.Command("getremoteparcelinfodata", ("global", "<256266, 256010, 0>"),
            ("data", "Name,SimName"));
        Assert.Equal(["Name", "Second Plaza", "SimName", "Second Region"], Data(reply));
    }

    [Fact]
    public async Task GetParcelObjectResourceDetailDataFindsAnObjectByName()
    {
        var reply = await corrade.Command("getparcelobjectresourcedetaildata", ("position", "<32, 32, 20>"),
            ("item", "Busy Fountain"), ("data", "ID,Memory"));
        Assert.Equal(["ID", "b1000000-0000-4000-8000-000000000001", "Memory", "128"], Data(reply));
    }

    [Fact]
    public async Task GetParcelObjectsResourceDetailDataListsTheParcelsObjects()
    {
        var reply = await corrade.Command("getparcelobjectsresourcedetaildata", ("position", "<32, 32, 20>"),
            ("data", "Name"));
        Assert.Contains("Busy Fountain", Data(reply));
        Assert.DoesNotContain("Bumper", Data(reply));
    }

    [Fact]
    public async Task BatchSetParcelListAddsAndRemovesOnlyWhatChanges()
    {
        (string, string)[] Ban(string action) =>
            [("position", "<70, 10, 20>"), ("type", "Ban"), ("action", action), ("avatars", "Bob Stone")];
        Assert.Equal(["Bob Stone"], Data(await corrade.Command("batchsetparcellist", Ban("add"))));
        Assert.Empty(Data(await corrade.Command("batchsetparcellist", Ban("add"))));
        Assert.Equal(["Bob Stone"], Data(await corrade.Command("batchsetparcellist", Ban("remove"))));
    }

    [Fact]
    public async Task ParcelBuyBuysTheParcelForSaleOnce()
    {
        Assert.Equal(["Status", "LeasePending"], await Parcel("<200, 10, 20>", "Status"));
        var reply = await corrade.Command("parcelbuy", ("position", "<200, 10, 20>"));
        Assert.Equal("True", reply["success"]);
        Assert.True(await Start.Until(() => Parcel("<200, 10, 20>", "OwnerID,Status").Result.SequenceEqual(["OwnerID", Self, "Status", "Leased"])));
        reply = await corrade.Command("parcelbuy", ("position", "<200, 10, 20>"));
        Assert.Equal("parcel not for sale", reply["error"]);
    }

    [Fact]
    public async Task ParcelDeedDeedsTheParcelToTheGroup()
    {
        Assert.Equal("True", (await corrade.Command("parceldeed", ("position", "<150, 10, 20>")))["success"]);
        Assert.True(await Start.Until(() =>
            Parcel("<150, 10, 20>", "OwnerID,IsGroupOwned").Result.SequenceEqual(["OwnerID", MyGroup, "IsGroupOwned", "True"])));
    }

    [Fact]
    public async Task ToggleParcelFlagsSetsAndUnsetsFlags()
    {
        Assert.Equal("True", (await corrade.Command("toggleparcelflags", ("position", "<80, 10, 20>"),
            ("flags", "CreateObjects,true,ForSale,false")))["success"]);
        Assert.True(await Start.Until(() => Parcel("<80, 10, 20>", "Flags").Result[1] == "CreateObjects"));
        Assert.Equal("no flags provided",
            (await corrade.Command("toggleparcelflags", ("position", "<80, 10, 20>")))["error"]);
    }

    [Fact]
    public async Task ParcelDivideMakesANewParcelOfTheBox()
    {
        Assert.Equal("True", (await corrade.Command("parceldivide", ("southwest", "<0, 64, 0>"),
            ("northeast", "<64, 128, 0>")))["success"]);
        Assert.True(await Start.Until(() =>
            Parcel("<10, 70, 20>", "AABBMin,AABBMax").Result.SequenceEqual(["AABBMin", "<0, 64, 0>", "AABBMax", "<64, 128, 0>"])));
        Assert.Equal(["AABBMin", "<64, 64, 0>"], await Parcel("<100, 70, 20>", "AABBMin"));
    }

    [Fact]
    public async Task ParcelCommandsCheckTheirArguments()
    {
        Assert.Equal("region not found",
            (await corrade.Command("getparceldata", ("region", "Second Region")))["error"]);
        Assert.Equal("no parcel UUID provided", (await corrade.Command("getparcelinfodata"))["error"]);
        Assert.Equal("unknown access list type",
            (await corrade.Command("batchsetparcellist", ("position", "<70, 10, 20>")))["error"]);
        Assert.Equal("unknown action",
            (await corrade.Command("batchsetparcellist", ("type", "Access"), ("action", "swap")))["error"]);
        Assert.Equal("object not found", (await corrade.Command("getparcelobjectresourcedetaildata",
            ("position", "<32, 32, 20>"), ("item", "Nothing Here")))["error"]);
    }
}
