using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The appearance commands against the stand-in grid, where Corrade Resident wears body parts,
/// a shirt and pants, a watch on the left hand, a ring on the right hand and a temporary HUD.
/// </summary>
[Collection("Running")]
public class AppearanceTests(RunningCorrade corrade)
{
    private async Task<string[]> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.True(reply["success"] == "True", reply.GetValueOrDefault("error"));
        return reply.GetValueOrDefault("data", string.Empty).Split(',');
    }

    [Fact]
    public async Task GetWearablesListsTheWornBodyParts()
    {
        var wearables = await Data("getwearables");
        Assert.Contains("Shape", wearables);
        Assert.Contains("Eyes", wearables);
        Assert.Contains("Pants", wearables);
    }

    [Fact]
    public async Task GetWearablesPathGivesTheirPaths()
    {
        Assert.Contains("My Inventory/Body Parts/Skin", await Data("getwearablespath"));
    }

    [Fact]
    public async Task GetAttachmentsListsTheRing()
    {
        var attachments = await Data("getattachments");
        Assert.Equal("Ring", attachments[attachments.ToList().IndexOf("RightHand") + 1]);
    }

    [Fact]
    public async Task GetAttachmentsPathGivesTheRingsPath()
    {
        Assert.Contains("My Inventory/Objects/Ring", await Data("getattachmentspath"));
    }

    [Fact]
    public async Task GetTemporaryAttachmentsListsTheHud()
    {
        Assert.Equal(["HUDCenter", "e5000000-0000-4000-8000-000000000099"], await Data("gettemporaryattachments"));
    }

    [Fact]
    public async Task RebakeSucceeds()
    {
        Assert.Equal("True", (await corrade.Command("rebake"))["success"]);
    }

    [Fact]
    public async Task AnimationStartsAndStopsAnAnimationThatGetAnimationsShows()
    {
        const string dance = "e2000000-0000-4000-8000-000000000040";
        await Data("animation", ("type", "inventory"), ("item", "/My Inventory/Animations/Dance"), ("action", "start"));
        Assert.Contains(dance, await Data("getanimations"));
        await Data("animation", ("type", "UUID"), ("item", dance), ("action", "stop"));
        Assert.DoesNotContain(dance, await Data("getanimations"));
    }

    [Fact]
    public async Task BatchAnimationThenDeanimateLeaveNoAnimation()
    {
        const string wave = "e2000000-0000-4000-8000-000000000041";
        Assert.Equal(["/My Inventory/Animations/Wave"],
            await Data("batchanimation", ("item", "/My Inventory/Animations/Wave,true")));
        Assert.Contains(wave, await Data("getanimations"));
        await Data("deanimate");
        Assert.DoesNotContain(wave, await Data("getanimations"));
    }

    [Fact]
    public async Task AvatarZOffsetSetsTheHoverHeight()
    {
        await Data("avatarzoffset", ("action", "set"), ("offset", "1.5"));
        Assert.Equal(["1.5"], await Data("avatarzoffset", ("action", "get")));
        var reply = await corrade.Command("avatarzoffset", ("action", "set"));
        Assert.Equal("no offset provided", reply["error"]);
    }

    [Fact]
    public async Task ViewerEffectsAreSetListedAndDeleted()
    {
        var id = (await Data("setviewereffect", ("effect", "point"),
            ("agent", "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5")))[0];
        Assert.Contains(id, await Data("getviewereffects", ("effect", "point")));
        var clash = await corrade.Command("setviewereffect", ("effect", "sphere"), ("id", id));
        Assert.Equal("effect UUID belongs to different effect", clash["error"]);
        await Data("deleteviewereffect", ("effect", "point"), ("id", id));
        Assert.DoesNotContain(id, await Data("getviewereffects", ("effect", "point")));
        Assert.Equal("effect not found",
            (await corrade.Command("deleteviewereffect", ("effect", "point"), ("id", id)))["error"]);
    }

    [Fact]
    public async Task ABeamExpiresAfterItsDurationEastOfUTC()
    {
        var zone = System.Environment.GetEnvironmentVariable("TZ");
        System.Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        System.TimeZoneInfo.ClearCachedData();
        try
        {
            var id = (await Data("setviewereffect", ("effect", "beam"), ("duration", "1"),
                ("agent", "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5")))[0];
            Assert.Contains(id, await Data("getviewereffects", ("effect", "beam")));
            Assert.True(await Start.Until(() => !Data("getviewereffects", ("effect", "beam")).Result.Contains(id), 5000));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("TZ", zone);
            System.TimeZoneInfo.ClearCachedData();
        }
    }
}
