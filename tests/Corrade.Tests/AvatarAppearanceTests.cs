using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The appearance and data of the avatars around the agent: Ann Lee stands online in the agent's
/// region and changes her appearance through the stand-in grid's "appearance" happening, which the
/// program tracks; Bob Stone is offline.
/// </summary>
[Collection("Running")]
public class AvatarAppearanceTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";

    /// <summary>
    /// Ann changes her visual parameters and rebakes; the tracked appearance then shows her new
    /// parameters and outfit version.
    /// </summary>
    private async Task<bool> Shows(string parameters, string command, params (string, string)[] arguments)
    {
        var bakes = await corrade.Happen("appearance", ("agent", "Ann Lee"), ("params", parameters));
        var indexed = string.Join(",", parameters.Split(',').Select((value, index) => $"{index},{value}"));
        var wanted = $"AvatarID,{Ann},VisualParams,index,{indexed},COFVersion,{bakes}";
        return await Start.Until(() =>
            corrade.Command(command, [.. arguments, ("data", "AvatarID,VisualParams,COFVersion")]).Result
                .GetValueOrDefault("data") is { } data && data.Contains(wanted));
    }

    [Fact]
    public async Task GetAvatarAppearanceDataReadsTheTrackedAppearanceOfAnAvatarInRange()
    {
        Assert.True(await Shows("11,22,33", "getavatarappearancedata", ("firstname", "Ann"), ("lastname", "Lee")));
        Assert.Equal("avatar not in range", (await corrade.Command("getavatarappearancedata",
            ("firstname", "Bob"), ("lastname", "Stone")))["error"]);
    }

    [Fact]
    public async Task GetAvatarsAppearanceDataReadsEveryTrackedAvatarOfTheRegions()
    {
        Assert.True(await Shows("44,55,66", "getavatarsappearancedata"));
        Assert.Equal("region not found",
            (await corrade.Command("getavatarsappearancedata", ("region", "Nowhere")))["error"]);
    }

    [Fact]
    public async Task BatchGetAvatarAppearanceDataReadsTheTrackedAvatarsNamed()
    {
        Assert.True(await Shows("77,88,99", "batchgetavatarappearancedata", ("avatars", "Ann Lee,Bob Stone")));
    }

    [Fact]
    public async Task GetAvatarsDataTellsTheAvatarsInRangeParcelOrRegionWithTheirProfiles()
    {
        foreach (var entity in new[] { "range", "parcel", "region" })
            Assert.Contains("FirstName,Ann,LastName,Lee", (await corrade.Command("getavatarsdata", ("entity", entity),
                ("position", "<100, 120, 25>"), ("data", "FirstName,LastName,ProfileInterests")))["data"]);
        Assert.Equal("region not found", (await corrade.Command("getavatarsdata", ("entity", "parcel"),
            ("region", "Nowhere")))["error"]);
        Assert.Equal("unknown entity", (await corrade.Command("getavatarsdata"))["error"]);
    }

    [Fact]
    public async Task GetAvatarsDataTellsTheAvatarsOfARegionWhoseParcelsWereNotYetFetched()
    {
        try
        {
            await corrade.Command("teleport", ("entity", "region"), ("region", "Second Region"), ("position", "<10, 10, 25>"));
            var reply = await corrade.Command("getavatarsdata", ("entity", "region"), ("data", "FirstName"));
            Assert.Contains("FirstName,Corrade", reply.GetValueOrDefault("data", reply.GetValueOrDefault("error")));
        }
        finally
        {
            await corrade.Command("teleport", ("entity", "region"), ("region", "Stand-in Region"), ("position", "<128, 128, 25>"));
        }
    }
}
