using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The commands about other avatars against the stand-in grid: Ann Lee stands online in the agent's
/// region, sitting on the bench f3…02, with a pick and a classified in her profile and the display
/// name "Annie"; Bob Stone is offline.
/// </summary>
[Collection("Running")]
public class AvatarTests(RunningCorrade corrade)
{
    private const string Bench = "f3000000-0000-4000-8000-000000000002";
    private static readonly (string, string)[] Ann = [("firstname", "Ann"), ("lastname", "Lee")];

    [Fact]
    public async Task AvatarNotesAreKeptAndReadBack()
    {
        Assert.Equal("True",
            (await corrade.Command("avatarnotes", [.. Ann, ("action", "set"), ("data", "Grows roses")]))["success"]);
        Assert.Equal("Grows roses", (await corrade.Command("avatarnotes", [.. Ann, ("action", "get")]))["data"]);
        Assert.Equal("no data provided", (await corrade.Command("avatarnotes", [.. Ann, ("action", "set")]))["error"]);
        Assert.Equal("unknown action", (await corrade.Command("avatarnotes", Ann))["error"]);
    }

    [Fact]
    public async Task GetAvatarPicksListsTheProfilePicks()
    {
        Assert.Equal("f1000000-0000-4000-8000-000000000001,Ann's garden",
            (await corrade.Command("getavatarpicks", Ann))["data"]);
    }

    [Fact]
    public async Task GetAvatarClassifiedsListsTheProfileClassifieds()
    {
        Assert.Equal("f2000000-0000-4000-8000-000000000001,Roses for sale",
            (await corrade.Command("getavatarclassifieds", Ann))["data"]);
    }

    [Fact]
    public async Task GetAvatarDisplayNameTellsTheChosenOrTheLegacyName()
    {
        Assert.Equal("Annie", (await corrade.Command("getavatardisplayname", Ann))["data"]);
        Assert.Equal("Bob Stone",
            (await corrade.Command("getavatardisplayname", ("firstname", "Bob"), ("lastname", "Stone")))["data"]);
        Assert.Equal("failed to get display name",
            (await corrade.Command("getavatardisplayname", ("agent", "00000000-0000-4000-8000-00000000dead"),
                ("timeout", "1000")))["error"]);
    }

    [Fact]
    public async Task BatchGetAvatarDisplayNameNamesEachResolvedAgent()
    {
        var data = (await corrade.Command("batchgetavatardisplayname", ("avatars", "Ann Lee,No Body")))["data"];
        Assert.Equal("1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5,Ann Lee,Annie", data);
    }

    [Fact]
    public async Task GetAvatarSeatTellsWhatAnAvatarInRangeSitsOn()
    {
        Assert.Equal(Bench, (await corrade.Command("getavatarseat", Ann))["data"]);
        Assert.Equal("avatar not in range", (await corrade.Command("getavatarseat", [.. Ann, ("range", "5")]))["error"]);
        Assert.Equal("avatar not in range",
            (await corrade.Command("getavatarseat", ("firstname", "Bob"), ("lastname", "Stone")))["error"]);
    }

    [Fact]
    public async Task GetAvatarsSeatsListsTheSeatedAvatarsInRange()
    {
        Assert.Equal($"Ann Lee,{Bench}", (await corrade.Command("getavatarsseats"))["data"]);
    }

    [Fact]
    public async Task BatchGetAvatarSeatTellsTheSeatsOfTheNamedAvatars()
    {
        Assert.Equal($"Ann Lee,{Bench}",
            (await corrade.Command("batchgetavatarseat", ("avatars", "Ann Lee,Bob Stone")))["data"]);
    }

    [Fact]
    public async Task GetAvatarPickDataTellsAPickOrThatItIsNone()
    {
        var reply = await corrade.Command("getavatarpickdata",
            [.. Ann, ("item", "f1000000-0000-4000-8000-000000000001"), ("data", "Name,SimName")]);
        Assert.Equal("Name,Ann's garden,SimName,Stand-in Region", reply["data"]);
        Assert.Equal("pick not found", (await corrade.Command("getavatarpickdata",
            [.. Ann, ("item", "f1000000-0000-4000-8000-0000000000ff")]))["error"]);
    }

    [Fact]
    public async Task GetAvatarClassifiedDataTellsAClassifiedOrThatItIsNone()
    {
        var reply = await corrade.Command("getavatarclassifieddata",
            [.. Ann, ("item", "f2000000-0000-4000-8000-000000000001"), ("data", "Desc")]);
        Assert.Equal("Desc,Red and white roses.", reply["data"]);
        Assert.Equal("no item specified", (await corrade.Command("getavatarclassifieddata", Ann))["error"]);
    }
}
