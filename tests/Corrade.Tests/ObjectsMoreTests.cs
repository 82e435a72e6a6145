using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Making and rezzing objects, and the commands that read many objects of the stand-in region.
/// </summary>
[Collection("Running")]
public class ObjectsMoreTests(RunningCorrade corrade)
{
    private const string Box = "f1000000-0000-4000-8000-000000000001";
    private const string Lid = "f1000000-0000-4000-8000-000000000002";
    private const string FarBeacon = "f1000000-0000-4000-8000-000000000012";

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

    [Fact]
    public async Task TheAvatarEntityFindsTheAttachmentsOfTheAvatar()
    {
        const string watch = "e5000000-0000-4000-8000-000000000031";
        var self = ("agent", ParcelTests.Self);
        Assert.Contains(watch, await Data("getobjectsdata", ("entity", "avatar"), self, ("data", "ID")));
        Assert.Contains(watch, await Data("getprimitivesdata", ("entity", "avatar"), self, ("data", "ID")));
    }

    /// <summary>
    /// The primitives each owner has on the Commons, by the owner's key.
    /// </summary>
    private async Task<Dictionary<string, (string Name, int Count)>> CommonsOwners() =>
        (await Data("getprimitiveowners", ("position", "<124, 137, 25>"))).Chunk(3)
        .ToDictionary(owner => owner[1], owner => (owner[0], int.Parse(owner[2])));

    [Fact]
    public async Task GetPrimitiveOwnersCountsThePrimitivesOfEachOwnerOnTheParcel()
    {
        const string me = "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51";
        var before = await CommonsOwners();
        Assert.Equal("Ann Lee", before["1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5"].Name);
        await Data("createprimitive", ("name", "Owners Box"), ("position", "<123, 138, 25>"));
        var after = await CommonsOwners();
        Assert.Equal(("Corrade Resident", before[me].Count + 1), after[me]);
        Assert.Equal("region not found", await Error("getprimitiveowners", ("region", "Nowhere")));
    }

    [Fact]
    public async Task ExportXMLZipsThePrimitivesAsLLSD()
    {
        var box = (await Data("createprimitive", ("name", "Export Box"), ("position", "<122, 139, 25>"))).Single();
        var zip = Convert.FromBase64String((await Data("exportxml", ("item", box))).Single());
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var reader = new StreamReader(archive.GetEntry("Export Box.xml")!.Open());
        var llsd = XDocument.Parse(await reader.ReadToEndAsync()).Root!;
        Assert.Equal("llsd", llsd.Name.LocalName);
        var fields = llsd.Element("map")!.Element("map")!.Elements().ToList();
        Assert.Equal(box, fields[fields.FindIndex(field => field.Value == "id") + 1].Value);
        Assert.Equal("Export Box", fields[fields.FindIndex(field => field.Value == "name") + 1].Value);
        Assert.Equal("primitive not found", await Error("exportxml", ("item", "No Such Box")));
        Assert.Equal("no item specified", await Error("exportxml"));
    }
}
