using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Making and rezzing objects, and the commands that read many objects of the stand-in region.
/// </summary>
[Collection("Running")]
public class ObjectsMoreTests(RunningCorrade corrade)
{
    private async Task<List<string>> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.True(reply.GetValueOrDefault("success") == "True", string.Join("&", reply));
        return reply.TryGetValue("data", out var data) ? new CSV(data).ToList() : [];
    }

    private async Task<string> Error(string command, params (string, string)[] arguments) =>
        (await corrade.Command(command, arguments)).GetValueOrDefault("error");

    [Fact]
    public async Task CreatePrimitiveMakesAPrimitiveOfTheShapeAndName()
    {
        var cone = (await Data("createprimitive", ("name", "Made Cone"), ("shape", "cone"),
            ("position", "<126, 134, 25>"), ("scale", "<1, 1, 2>"))).Single();
        Assert.Equal(["Name", "Made Cone"], await Data("getprimitivepropertiesdata", ("item", cone), ("data", "Name")));
        Assert.Equal(["ProfileCurve", "Circle", "PathScaleX", "0"],
            await Data("getprimitiveshapedata", ("item", cone), ("data", "ProfileCurve,PathScaleX")));
        Assert.Equal(["Scale", "<1, 1, 2>"], await Data("getprimitivedata", ("item", cone), ("data", "Scale")));
        Assert.Equal("unknown type", await Error("createprimitive", ("shape", "blob"), ("position", "<126, 134, 25>")));
        Assert.Equal("invalid position", await Error("createprimitive"));
    }

    [Fact]
    public async Task RezPlacesAnObjectOfTheInventory()
    {
        var hat = (await Data("rez", ("item", "/My Inventory/Objects/Hat"), ("position", "<125, 133, 25>"))).Single();
        Assert.Equal(["Name", "Hat"], await Data("getprimitivepropertiesdata", ("item", hat), ("data", "Name")));
        Assert.Equal(["Position", "<125, 133, 25>"], await Data("getobjectdata", ("item", hat), ("data", "Position")));
        Assert.Equal("invalid item type", await Error("rez", ("item", "/My Inventory/Notecards/Welcome"),
            ("position", "<125, 133, 25>")));
        Assert.Equal("inventory item not found", await Error("rez", ("item", "/My Inventory/Nothing"),
            ("position", "<125, 133, 25>")));
    }
    private const string Box = "f1000000-0000-4000-8000-000000000001";
    private const string Lid = "f1000000-0000-4000-8000-000000000002";
    private const string FarBeacon = "f1000000-0000-4000-8000-000000000012";

    [Fact]
    public async Task GetObjectsDataListsTheObjectsOfTheParcelOrRange()
    {
        var box = (await Data("createprimitive", ("name", "Objects Data Box"), ("position", "<124, 137, 25>"))).Single();
        Assert.Contains(box, await Data("getobjectsdata", ("entity", "parcel"), ("position", "<124, 137, 25>"),
            ("data", "ID")));
        Assert.DoesNotContain(FarBeacon, await Data("getobjectsdata", ("entity", "parcel"), ("position", "<124, 137, 25>"),
            ("data", "ID")));
        var inRange = await Data("getobjectsdata", ("entity", "range"), ("data", "ID"));
        Assert.Contains(box, inRange);
        Assert.DoesNotContain(Lid, inRange);
        Assert.Equal("unknown entity", await Error("getobjectsdata", ("entity", "moon")));
        Assert.Equal("region not found", await Error("getobjectsdata", ("entity", "region"), ("region", "Nowhere")));
    }

    [Fact]
    public async Task GetPrimitivesDataListsLinkedPrimitivesToo()
    {
        var inRegion = await Data("getprimitivesdata", ("entity", "region"), ("data", "ID"));
        Assert.Contains(Box, inRegion);
        Assert.Contains(Lid, inRegion);
        Assert.Equal("unknown entity", await Error("getprimitivesdata"));
    }
}
