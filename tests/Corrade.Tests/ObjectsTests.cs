using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The object and primitive commands against the objects of the stand-in region (stubs/grid.json).
/// </summary>
[Collection("Running")]
public class ObjectsTests(RunningCorrade corrade)
{
    private const string Box = "f1000000-0000-4000-8000-000000000001";
    private const string Lid = "f1000000-0000-4000-8000-000000000002";
    private const string Bench = "f1000000-0000-4000-8000-000000000003";
    private const string Leg = "f1000000-0000-4000-8000-000000000004";
    private const string Plate = "f1000000-0000-4000-8000-000000000005";
    private const string GroupBox = "f1000000-0000-4000-8000-000000000009";
    private const string Lamp = "f1000000-0000-4000-8000-000000000011";
    private const string Pad = "f1000000-0000-4000-8000-000000000013";
    private const string Shelf = "f1000000-0000-4000-8000-000000000014";
    private const string MyGroup = "5d6e7f80-91a2-4b3c-8d4e-5f6a7b8c9d0e";

    /// <summary>
    /// Runs a command that must succeed and returns its data as a list.
    /// </summary>
    private async Task<List<string>> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.True(reply.GetValueOrDefault("success") == "True", string.Join("&", reply));
        return reply.TryGetValue("data", out var data) ? new CSV(data).ToList() : [];
    }

    private async Task<string> Error(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.Equal("False", reply["success"]);
        return reply["error"];
    }

    /// <summary>
    /// One member of a primitive, as getprimitivedata answers it.
    /// </summary>
    private async Task<string> Member(string item, string member, string command = "getprimitivedata") =>
        (await Data(command, ("item", item), ("data", member))).ElementAtOrDefault(1);

    [Fact]
    public async Task GetObjectDataFindsAnObjectByNameOrKeyWithinRange()
    {
        Assert.Equal(["ID", Box, "LocalID", "1001"],
            await Data("getobjectdata", ("item", "Stand-in Box"), ("data", "ID,LocalID")));
        Assert.Equal("<130, 128, 25>", await Member(Box, "Position", "getobjectdata"));
        // A linked primitive is no object, an object beyond the range is not found, and neither is no item.
        Assert.Equal("object not found", await Error("getobjectdata", ("item", Lid)));
        Assert.Equal("object not found", await Error("getobjectdata", ("item", "Far Beacon")));
        Assert.Equal("object not found", await Error("getobjectdata", ("item", "Far Beacon"), ("range", "10")));
        Assert.Equal("no item specified", await Error("getobjectdata"));
    }

    [Fact]
    public async Task GetPrimitiveDataFindsLinkedPrimitivesToo()
    {
        Assert.Equal("1001", await Member("Box Lid", "ParentID"));
        Assert.Equal("primitive not found", await Error("getprimitivedata", ("item", "No Such Thing")));
    }

    [Fact]
    public async Task GetPrimitivePropertiesDataAnswersTheNameOwnerAndSaleTerms()
    {
        Assert.Equal(["Name", "Stand-in Box", "Description", "A box to look at", "SaleType", "Copy", "SalePrice", "10"],
            await Data("getprimitivepropertiesdata", ("item", Box), ("data", "Name,Description,SaleType,SalePrice")));
    }

    [Fact]
    public async Task GetPrimitiveShapeAndTextureDataAnswerTheBlocks()
    {
        Assert.Equal(["Material", "Wood", "PathCurve", "Line"],
            await Data("getprimitiveshapedata", ("item", Box), ("data", "Material,PathCurve")));
        Assert.Contains("TextureID: 5748decc-f629-461c-9a36-a35a221fe21f", (await Data("getprimitivetexturedata",
            ("item", Box), ("data", "DefaultTexture")))[1]);
    }

    [Fact]
    public async Task GetPrimitivePhysicsDataAnswersTheDefaults()
    {
        Assert.Equal(["Density", "1000", "Friction", "0.6"],
            await Data("getprimitivephysicsdata", ("item", Box), ("data", "Density,Friction")));
    }

    [Fact]
    public async Task GetPrimitiveLightFlexibleAndSculptDataAnswerThePlainBoxsBlocks()
    {
        Assert.Empty(await Data("getprimitivelightdata", ("item", Box), ("data", "Radius")));
        Assert.Equal(["Softness", "2"], await Data("getprimitiveflexibledata", ("item", Box), ("data", "Softness")));
        Assert.Equal(["SculptTexture", "00000000-0000-0000-0000-000000000000"],
            await Data("getprimitivesculptdata", ("item", Box), ("data", "SculptTexture")));
    }

    [Fact]
    public async Task SetPrimitiveLightDataGivesAPrimitiveALight()
    {
        await Data("setprimitivelightdata", ("item", Bench), ("data", "Radius,5,Intensity,0.5"));
        Assert.Equal(["Radius", "5", "Intensity", "0.5"],
            await Data("getprimitivelightdata", ("item", Bench), ("data", "Radius,Intensity")));
    }

    [Fact]
    public async Task SetPrimitiveFlexibleDataMakesAPrimitiveFlexible()
    {
        await Data("setprimitiveflexibledata", ("item", Bench), ("data", "Softness,3"));
        Assert.Equal(["Softness", "3"], await Data("getprimitiveflexibledata", ("item", Bench), ("data", "Softness")));
    }

    [Fact]
    public async Task SetPrimitiveSculptDataSetsTheSculptTexture()
    {
        const string texture = "f4000000-0000-4000-8000-000000000001";
        await Data("setprimitivesculptdata", ("item", Bench), ("data", $"SculptTexture,{texture}"));
        Assert.Equal(["SculptTexture", texture],
            await Data("getprimitivesculptdata", ("item", Bench), ("data", "SculptTexture")));
    }

    [Fact]
    public async Task SetPrimitiveFlagsSetsTheFlagsAndPhysics()
    {
        await Data("setprimitiveflags", ("item", Leg), ("phantom", "true"), ("friction", "0.25"));
        Assert.Equal("Phantom", await Member(Leg, "Flags"));
        Assert.Equal(["Friction", "0.25"], await Data("getprimitivephysicsdata", ("item", Leg), ("data", "Friction")));
    }

    [Fact]
    public async Task SetPrimitiveMaterialChangesTheMaterial()
    {
        await Data("setprimitivematerial", ("item", Leg), ("material", "Glass"));
        Assert.Equal(["Material", "Glass"], await Data("getprimitiveshapedata", ("item", Leg), ("data", "Material")));
        Assert.Equal("unknown material type", await Error("setprimitivematerial", ("item", Leg)));
    }

    [Fact]
    public async Task SetObjectPositionMovesAnObject()
    {
        await Data("setobjectposition", ("item", Bench), ("position", "<126, 131, 26>"));
        Assert.Equal("<126, 131, 26>", await Member(Bench, "Position"));
        Assert.Equal("invalid position", await Error("setobjectposition", ("item", Bench)));
    }

    [Fact]
    public async Task SetObjectRotationTurnsAnObject()
    {
        await Data("setobjectrotation", ("item", Bench), ("rotation", "<0, 0, 1, 0>"));
        Assert.Equal("<0, 0, 1, 0>", await Member(Bench, "Rotation"));
        Assert.Equal("invalid rotation", await Error("setobjectrotation", ("item", Bench)));
    }

    [Fact]
    public async Task SetObjectScaleResizesAnObject()
    {
        await Data("setobjectscale", ("item", Bench), ("scale", "<2, 1, 0.5>"));
        Assert.Equal("<2, 1, 0.5>", await Member(Bench, "Scale"));
        Assert.Equal("invalid scale", await Error("setobjectscale", ("item", Bench)));
    }

    [Fact]
    public async Task SetPrimitivePositionMovesALinkedPrimitive()
    {
        await Data("setprimitiveposition", ("item", Leg), ("position", "<0.5, 0.25, -0.5>"));
        Assert.Equal("<0.5, 0.25, -0.5>", await Member(Leg, "Position"));
    }

    [Fact]
    public async Task SetPrimitiveRotationTurnsALinkedPrimitive()
    {
        await Data("setprimitiverotation", ("item", Leg), ("rotation", "<1, 0, 0, 0>"));
        Assert.Equal("<1, 0, 0, 0>", await Member(Leg, "Rotation"));
    }

    [Fact]
    public async Task SetPrimitiveScaleResizesALinkedPrimitive()
    {
        await Data("setprimitivescale", ("item", Leg), ("scale", "<0.1, 0.1, 1>"));
        Assert.Equal("<0.1, 0.1, 1>", await Member(Leg, "Scale"));
    }

    [Fact]
    public async Task SetPrimitiveDescriptionDescribesAPrimitive()
    {
        await Data("setprimitivedescription", ("item", Leg), ("description", "A sturdy leg"));
        Assert.Equal("A sturdy leg", await Member(Leg, "Description", "getprimitivepropertiesdata"));
    }

    [Fact]
    public async Task SetPrimitiveNameRenamesAPrimitiveSoItIsFoundByTheNewName()
    {
        await Data("setprimitivename", ("item", Plate), ("name", "Brass Plate"));
        Assert.Equal(Plate, await Member("Brass Plate", "ID"));
    }

    [Fact]
    public async Task AnObjectOfAnotherOwnerIsFoundButNotChanged()
    {
        await Data("setobjectposition", ("item", Lamp), ("position", "<100, 100, 30>"));
        Assert.Equal("<128, 132, 25>", await Member(Lamp, "Position"));
    }

    [Fact]
    public async Task BatchSetObjectPositionsMovesEachFoundObjectAndNamesTheUnknown()
    {
        Assert.Equal(["Nowhere"], await Data("batchsetobjectpositions",
            ("item", $"{Shelf},\"<126, 125, 25>\",Nowhere,\"<1, 1, 1>\"")));
        Assert.Equal("<126, 125, 25>", await Member(Shelf, "Position"));
    }

    [Fact]
    public async Task BatchSetObjectRotationsTurnsEachObject()
    {
        Assert.Equal([Shelf], await Data("batchsetobjectrotations", ("item", $"{Shelf},\"<0, 1, 0, 0>\"")));
        Assert.Equal("<0, 1, 0, 0>", await Member(Shelf, "Rotation"));
    }

    [Fact]
    public async Task BatchSetPrimitivePositionsMovesEachPrimitive()
    {
        Assert.Equal([Lid], await Data("batchsetprimitivepositions", ("item", $"{Lid},\"<0, 0, 0.75>\"")));
        Assert.Equal("<0, 0, 0.75>", await Member(Lid, "Position"));
    }

    [Fact]
    public async Task BatchSetPrimitiveRotationsTurnsEachPrimitive()
    {
        Assert.Equal([Lid], await Data("batchsetprimitiverotations", ("item", $"{Lid},\"<0, 0, 0, 1>\"")));
        Assert.Equal("<0, 0, 0, 1>", await Member(Lid, "Rotation"));
    }

    [Fact]
    public async Task BatchSetPrimitiveDescriptionsDescribesEachPrimitive()
    {
        Assert.Equal([Lid], await Data("batchsetprimitivedescriptions", ("item", $"{Lid},Lid of the box")));
        Assert.Equal("Lid of the box", await Member(Lid, "Description", "getprimitivepropertiesdata"));
    }

    [Fact]
    public async Task BatchSetPrimitiveNamesRenamesEachPrimitive()
    {
        Assert.Equal([GroupBox], await Data("batchsetprimitivenames", ("item", $"{GroupBox},Crate")));
        Assert.Equal("Crate", await Member(GroupBox, "Name", "getprimitivepropertiesdata"));
    }

    [Fact]
    public async Task GetObjectLinkListsTheLinkedPrimitives()
    {
        Assert.Equal([Leg], (await Data("getobjectlink", ("item", Bench))).Take(1));
        Assert.Empty(await Data("getobjectlink", ("item", Pad)));
    }

    [Fact]
    public async Task SetObjectPermissionsSetsTheMasksThatGetObjectPermissionsAnswers()
    {
        var permissions = (await Data("getobjectpermissions", ("item", Box))).Single();
        Assert.Equal(30, permissions.Length);
        await Data("setobjectpermissions", ("item", Pad), ("permissions", permissions));
        Assert.Equal(permissions[6..], (await Data("getobjectpermissions", ("item", Pad))).Single()[6..]);
        Assert.Equal("invalid permissions", await Error("setobjectpermissions", ("item", Pad)));
    }

    [Fact]
    public async Task BatchSetObjectPermissionSetsTheMasksOfEachObject()
    {
        var permissions = (await Data("getobjectpermissions", ("item", Box))).Single();
        Assert.Equal(["Nowhere"], await Data("batchsetobjectpermission", ("item", $"{Shelf},Nowhere"),
            ("permissions", permissions)));
        Assert.Equal(permissions[6..], (await Data("getobjectpermissions", ("item", Shelf))).Single()[6..]);
    }

    [Fact]
    public async Task SetObjectGroupAndBatchSetObjectGroupSetTheGroup()
    {
        await Data("setobjectgroup", ("item", GroupBox), ("target", MyGroup));
        Assert.Equal(MyGroup, await Member(GroupBox, "GroupID", "getprimitivepropertiesdata"));
        Assert.Equal(["Nowhere"], await Data("batchsetobjectgroup", ("item", $"{GroupBox},Nowhere")));
        Assert.Equal("group not found", await Error("setobjectgroup", ("item", GroupBox), ("target", "No Such Group")));
    }

    [Fact]
    public async Task ObjectDeedGivesAnObjectToItsGroup()
    {
        const string deedBox = "f1000000-0000-4000-8000-000000000006";
        await Data("objectdeed", ("item", deedBox));
        Assert.Equal(MyGroup, await Member(deedBox, "OwnerID", "getprimitivepropertiesdata"));
    }

    [Fact]
    public async Task SetObjectSaleInfoPutsAnObjectOnSale()
    {
        await Data("setobjectsaleinfo", ("item", Shelf), ("price", "25"), ("type", "Original"));
        Assert.Equal(["SaleType", "Original", "SalePrice", "25"],
            await Data("getprimitivepropertiesdata", ("item", Shelf), ("data", "SaleType,SalePrice")));
        Assert.Equal("invalid price", await Error("setobjectsaleinfo", ("item", Shelf)));
    }

    [Fact]
    public async Task GetPrimitivePayPricesAnswersTheDefaultAndButtonPrices()
    {
        Assert.Equal(["10", "5", "10", "20", "50"], await Data("getprimitivepayprices", ("item", Box)));
        Assert.Equal("primitive not for sale", await Error("getprimitivepayprices", ("item", Pad)));
    }

    [Fact]
    public async Task GetObjectMediaDataAnswersTheMediaOfEachFace()
    {
        // The faces' media come as one array, whose only member is its length.
        Assert.Equal(["Length", "1"], await Data("getobjectmediadata", ("item", Box), ("data", "Length,HomeURL")));
    }

    [Fact]
    public async Task SetObjectMediaDataChangesTheMediaOfAFace()
    {
        await Data("setobjectmediadata", ("item", Bench), ("face", "0"), ("data", "CurrentURL,http://example.com/new"));
        Assert.Equal("invalid face specified", await Error("setobjectmediadata", ("item", Bench), ("face", "3")));
    }

    [Fact]
    public async Task GetParticleSystemAnswersAnLSLRuleList()
    {
        Assert.StartsWith("[PSYS_PART_FLAGS, 0,", (await Data("getparticlesystem", ("item", Box))).Single());
    }

    [Fact]
    public async Task TouchClickAndGrabActOnAPrimitive()
    {
        await Data("touch", ("item", Pad));
        await Data("click", ("item", Pad), ("face", "1"));
        await Data("grab", ("item", Pad), ("action", "start"));
        await Data("grab", ("item", Pad), ("action", "stop"));
        Assert.Equal("invalid grab position", await Error("grab", ("item", Pad), ("action", "update")));
        Assert.Equal("primitive not found", await Error("touch", ("item", "No Such Thing")));
    }

    [Fact]
    public async Task GetPrimitiveInventoryListsTheItemsInside()
    {
        Assert.Equal(["Box Notes", "f2000000-0000-4000-8000-000000000001"],
            await Data("getprimitiveinventory", ("item", Box)));
    }

    [Fact]
    public async Task GetPrimitiveInventoryDataAnswersAnItemInside()
    {
        Assert.Equal(["Name", "Box Notes", "Description", "Notes in the box", "InventoryType", "Notecard"],
            await Data("getprimitiveinventorydata", ("item", Box), ("entity", "f2000000-0000-4000-8000-000000000001"),
                ("data", "Name,Description,InventoryType")));
        Assert.Equal("unknown entity", await Error("getprimitiveinventorydata", ("item", Box)));
    }

    [Fact]
    public async Task GetPrimitiveInventoryDataFindsAnItemInsideByName()
    {
        Assert.Equal(["InventoryType", "Notecard"], await Data("getprimitiveinventorydata", ("item", Box),
            ("entity", "Box Notes"), ("data", "InventoryType")));
    }

    [Fact]
    public async Task SetPrimitiveInventoryDataChangesAnItemInside()
    {
        await Data("setprimitiveinventorydata", ("item", Pad), ("entity", "f2000000-0000-4000-8000-000000000002"),
            ("data", "Name,Pad Script"));
        Assert.Equal("Pad Script", (await Data("getprimitiveinventory", ("item", Pad)))[0]);
    }

    [Fact]
    public async Task UpdatePrimitiveInventoryAddsAnItemOfTheAgentAndTakesItBack()
    {
        await Data("updateprimitiveinventory", ("item", Bench), ("action", "add"),
            ("entity", "e1000000-0000-4000-8000-000000000004"));
        var inside = await Data("getprimitiveinventory", ("item", Bench));
        Assert.Equal("Welcome", inside[0]);
        await Data("updateprimitiveinventory", ("item", Bench), ("action", "remove"), ("entity", inside[1]));
        Assert.Empty(await Data("getprimitiveinventory", ("item", Bench)));
        Assert.Equal("unknown action", await Error("updateprimitiveinventory", ("item", Bench), ("entity", "x")));
    }

    [Fact]
    public async Task BatchUpdatePrimitiveInventoryAddsAndRemovesEachItem()
    {
        Assert.Equal(["e1000000-0000-4000-8000-000000000004"], await Data("batchupdateprimitiveinventory",
            ("item", Shelf), ("action", "add"), ("entity", "e1000000-0000-4000-8000-000000000004")));
        Assert.Equal(["Welcome"], await Data("batchupdateprimitiveinventory", ("item", Shelf), ("action", "remove"),
            ("entity", "Welcome,Missing")));
        Assert.Empty(await Data("getprimitiveinventory", ("item", Shelf)));
    }

    [Fact]
    public async Task DerezTakesAnObjectIntoTheInventory()
    {
        await Data("derez", ("item", "Take Box"));
        Assert.Equal("object not found", await Error("getobjectdata", ("item", "Take Box")));
    }

    [Fact]
    public async Task BatchDerezTakesEachObjectIntoAFolder()
    {
        Assert.Equal(["Batch Take Box"], await Data("batchderez", ("item", "Batch Take Box,Missing"),
            ("folder", "e1000000-0000-4000-8000-000000000002")));
        Assert.Equal("object not found", await Error("getobjectdata", ("item", "Batch Take Box")));
        Assert.Equal("folder not found", await Error("batchderez", ("item", "Missing")));
    }

    [Fact]
    public async Task GetPrimitiveBodyTypesListsTheShapes()
    {
        Assert.Contains("cube", await Data("getprimitivebodytypes"));
    }

    [Fact]
    public async Task PrimitiveBuyPaysForAnObjectACopyOrTheContents()
    {
        const string vendor = "f1000000-0000-4000-8000-000000000010";
        var before = await corrade.By("balance", () => corrade.Command("pay", ("entity", "object"), ("target", Lamp), ("amount", "1")));
        var after = await corrade.By("balance", () => Data("primitivebuy", ("item", vendor)));
        Assert.Equal(int.Parse(before["balance"]) - 25, int.Parse(after["balance"]));
        Assert.Equal("7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51", await Member(vendor, "OwnerID", "getprimitivepropertiesdata"));
        Assert.Equal("primitive not for sale", await Error("primitivebuy", ("item", vendor)));
        await Data("primitivebuy", ("item", Box));
        await Data("setobjectsaleinfo", ("item", "Script Box"), ("price", "0"), ("type", "Contents"));
        await Data("primitivebuy", ("item", "Script Box"));
        foreach (var (item, type) in new[] { ("Stand-in Box", "Object"), ("Script Box/Script Notes", "Notecard") })
            Assert.Equal(["InventoryType", type],
                await Data("getinventorydata", ("item", $"/My Inventory/Objects/{item}"), ("data", "InventoryType")));
    }
}
