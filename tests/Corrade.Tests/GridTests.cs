using System.Linq;
using System.Threading.Tasks;
using OpenMetaverse;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The grid commands: batch name and key lookups, directory queries, events and map regions.
/// </summary>
[Collection("Running")]
public class GridTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";

    private async Task<string[]> Data(string command, params (string, string)[] arguments) =>
        ParcelTests.Data(await corrade.Command(command, arguments));

    [Fact]
    public async Task BatchAvatarKeyToNameNamesTheKeys()
    {
        var names = (await Data("batchavatarkeytoname", ("avatars", $"{Ann},{Bob}"))).Chunk(2);
        Assert.Equal([[Ann, "Ann Lee"], [Bob, "Bob Stone"]], names.OrderBy(pair => pair[1]));
    }

    [Fact]
    public async Task BatchAvatarNameToKeySkipsUnknownNames()
    {
        Assert.Equal(["Ann Lee", Ann], await Data("batchavatarnametokey", ("avatars", "Ann Lee,Nobody Here,one two three")));
    }

    [Fact]
    public async Task BatchGroupKeyToNameNamesTheGroups()
    {
        Assert.Equal([ParcelTests.MyGroup, "MyGroup"],
            await Data("batchgroupkeytoname", ("groups", ParcelTests.MyGroup)));
    }

    [Fact]
    public async Task BatchGroupNameToKeySkipsUnknownGroups()
    {
        Assert.Equal(["MyGroup", ParcelTests.MyGroup], await Data("batchgroupnametokey", ("groups", "MyGroup,No Such Group")));
    }

    [Fact]
    public async Task DirectoryQueryStartsASearchOfTheKind()
    {
        Assert.True(UUID.TryParse((await Data("directoryquery", ("type", "place"), ("name", "Commons"))).Single(), out _));
        Assert.Equal("unknown directory search type", (await corrade.Command("directoryquery", ("type", "shops")))["error"]);
        Assert.Equal("no page provided", (await corrade.Command("directoryquery", ("type", "land")))["error"]);
    }

    [Fact]
    public async Task GetEventInfoDataAnswersTheEventWithTheNumber()
    {
        Assert.Equal(["Name", "Stand-in Opening Party", "SimName", "Stand-in Region"],
            await Data("geteventinfodata", ("id", "1001"), ("data", "Name,SimName")));
        Assert.Equal("timeout requesting event info", (await corrade.Command("geteventinfodata", ("id", "7")))["error"]);
        Assert.Equal("no event identifier provided", (await corrade.Command("geteventinfodata"))["error"]);
    }

    [Fact]
    public async Task GetGridRegionDataAnswersTheRegionsMapEntry()
    {
        Assert.Equal(["Name", "Second Region", "X", "1001"],
            await Data("getgridregiondata", ("region", "Second Region"), ("data", "Name,X")));
    }
}
