using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Wearing objects of the region and dropping worn objects, on primitives each test makes for
/// itself next to the agent.
/// </summary>
[Collection("Running")]
public class InventoryMoreTests(RunningCorrade corrade)
{
    private async Task<string[]> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.True(reply.GetValueOrDefault("success") == "True", string.Join("&", reply));
        return reply.GetValueOrDefault("data", string.Empty).Split(',');
    }

    private async Task<string> Error(string command, params (string, string)[] arguments) =>
        (await corrade.Command(command, arguments)).GetValueOrDefault("error");

    /// <summary>
    /// A new box of the agent's beside it; its key.
    /// </summary>
    private async Task<string> Box(string name) =>
        (await Data("createprimitive", ("name", name), ("position", "<127, 132, 25>"))).Single();

    /// <summary>
    /// What the agent wears on the point.
    /// </summary>
    private async Task<List<string>> Worn(string point)
    {
        var attachments = await Data("getattachments");
        return attachments.Select((value, i) => (value, i)).Where(entry => entry.value == point)
            .Select(entry => attachments[entry.i + 1]).ToList();
    }

    [Fact]
    public async Task AttachObjectWearsAnObjectOfTheRegion()
    {
        var box = await Box("Attach Object Box");
        var item = (await Data("attachobject", ("item", box), ("slot", "Chin"))).Single();
        Assert.Contains("Attach Object Box", await Worn("Chin"));
        Assert.Contains(item, await Data("searchinventory", ("pattern", "^Attach Object Box$")));
        Assert.Equal("primitive not found", await Error("attachobject", ("item", "f1000000-0000-4000-8000-0000000000ff")));
        Assert.Equal("must be owner of object", await Error("attachobject", ("item", "Chair")));
        Assert.Equal("no item specified", await Error("attachobject"));
    }

    [Fact]
    public async Task BatchAttachObjectWearsEachObjectOnItsPointAndSkipsTheOthers()
    {
        var first = await Box("Batch Attach One");
        var second = await Box("Batch Attach Two");
        Assert.Equal([first, second],
            await Data("batchattachobject", ("attachments", $"LeftEar,{first},RightEar,{second},Nowhere,Vendor")));
        Assert.Contains("Batch Attach One", await Worn("LeftEar"));
        Assert.Contains("Batch Attach Two", await Worn("RightEar"));
        Assert.Equal("empty attachments", await Error("batchattachobject"));
    }

    [Fact]
    public async Task DropObjectDropsAWornObjectBesideTheAgent()
    {
        var box = await Box("Drop Object Box");
        var item = (await Data("attachobject", ("item", box), ("slot", "Nose"))).Single();
        Assert.Equal([""], await Data("dropobject", ("type", "UUID"), ("item", item)));
        Assert.DoesNotContain("Drop Object Box", await Worn("Nose"));
        Assert.Equal(["Name", "Drop Object Box"],
            await Data("getprimitivepropertiesdata", ("item", box), ("data", "Name")));
        Assert.Equal("inventory item not found", await Error("dropobject", ("type", "UUID"), ("item", item)));
        Assert.Equal("unknown type", await Error("dropobject", ("type", "moon"), ("item", item)));
    }

    [Fact]
    public async Task BatchDropObjectDropsWhatTheSlotsHold()
    {
        var box = await Box("Batch Drop Box");
        await Data("attachobject", ("item", box), ("slot", "Pelvis"));
        Assert.Equal(["Pelvis", "Nowhere"],
            await Data("batchdropobject", ("type", "slot"), ("attachments", "Pelvis,Nowhere")));
        Assert.Empty(await Worn("Pelvis"));
        Assert.Equal("no type provided", await Error("batchdropobject", ("attachments", "Pelvis")));
    }
}
