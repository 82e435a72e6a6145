using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The RLV behaviours that attach from the shared folder #RLV, answer questions about the outfit
/// and the shared folder on a channel, or move the agent, each owner-said by an object; and the
/// RLV notification.
/// </summary>
[Collection("Running")]
public class RLVMoreTests(RunningCorrade corrade)
{
    private Task<string> Say(string message)
    {
        return corrade.Happen("chat", ("from", "Touch Pad"), ("type", "OwnerSay"), ("message", message));
    }

    private async Task<string> Heard(string channel)
    {
        await Start.Until(() => corrade.Happen("heard", ("channel", channel)).Result != string.Empty, 5000);
        return await corrade.Happen("heard", ("channel", channel));
    }

    private Task<bool> Attached(string name)
    {
        return Start.Until(() => corrade.Command("getattachments").Result
            .GetValueOrDefault("data", string.Empty).Contains(name));
    }

    /// <summary>
    /// Objects from #RLV go to their default point, the right hand, in place of the ring: take
    /// off what is there and put the ring back.
    /// </summary>
    private async Task RingBack()
    {
        await corrade.Command("detach", ("type", "slot"), ("attachments", "RightHand"));
        await corrade.Command("attach", ("attachments", "RightHand,/My Inventory/Objects/Ring"));
    }

    [Fact]
    public async Task RemAttachTakesOffWhatIsWornOnThePoint()
    {
        try
        {
            await Say("@attachover:hat=force");
            Assert.True(await Attached("RLV Hat"));
            await Say("@remattach:right hand=force");
            Assert.True(await Start.Until(() => !corrade.Command("getattachments").Result
                .GetValueOrDefault("data", string.Empty).Contains("RLV Hat")));
        }
        finally
        {
            await RingBack();
        }
    }

    [Theory]
    [InlineData("attachover")]
    [InlineData("attachoverorreplace")]
    public async Task AttachOverAttachesTheObjectsOfTheSharedFolder(string behaviour)
    {
        try
        {
            await Say($"@{behaviour}:hat=force");
            Assert.True(await Attached("RLV Hat"));
        }
        finally
        {
            await RingBack();
        }
    }

    [Theory]
    [InlineData("attachall")]
    [InlineData("attachallover")]
    [InlineData("attachalloverorreplace")]
    public async Task AttachAllAttachesTheObjectsOfTheFolderAndItsSubfolders(string behaviour)
    {
        try
        {
            await Say($"@{behaviour}:kit=force");
            Assert.True(await Attached("RLV Badge"));
        }
        finally
        {
            await RingBack();
        }
    }

    [Fact]
    public async Task GetAttachTellsWhetherAPointIsTaken()
    {
        await Say("@getattach:right hand=7120,getattach:chest=7121");
        Assert.Equal("1", await Heard("7120"));
        Assert.Equal("0", await Heard("7121"));
    }

    [Fact]
    public async Task GetInvListsTheSharedFolders()
    {
        await Say("@getinv=7122");
        Assert.Equal(["gloves", "hat", "kit"], (await Heard("7122")).Split(',').Order());
    }

    [Fact]
    public async Task GetOutfitTellsWhetherAWearableIsWorn()
    {
        // the gloves of the shared folder, which no test takes off
        await Say("@attach:gloves=force");
        Assert.True(await Start.Until(() => corrade.Command("getwearables").Result
            .GetValueOrDefault("data", string.Empty).Contains("RLV Gloves")));
        await Say("@getoutfit:gloves=7123,getoutfit:socks=7124");
        Assert.Equal("1", await Heard("7123"));
        Assert.Equal("0", await Heard("7124"));
    }

    [Fact]
    public async Task GetPathNewNamesThePathsOfAWearableType()
    {
        await Say("@getpathnew:gloves=7125");
        Assert.Equal("gloves/RLV Gloves", await Heard("7125"));
    }

    [Fact]
    public async Task SetRotTurnsTheBody()
    {
        try
        {
            await Say("@setrot:0=force");
            Assert.True(await Start.Until(() => corrade.Command("getmovementdata", ("data", "BodyRotation")).Result
                .GetValueOrDefault("data", string.Empty).StartsWith("BodyRotation,\"<0, 0, 0.707")));
        }
        finally
        {
            await corrade.Command("turnto", ("position", "<200, 128, 25>"));
        }
    }

    [Fact]
    public async Task SitGroundSitsTheAgentOnTheGround()
    {
        try
        {
            await Say("@sitground:0=force");
            Assert.True(await Start.Until(() => corrade.Command("getmovementdata", ("data", "SitOnGround")).Result
                .GetValueOrDefault("data") == "SitOnGround,True"));
        }
        finally
        {
            await corrade.Command("stand");
        }
    }

    [Fact]
    public async Task SitGroundWithNoOptionSitsTheAgentOnTheGround()
    {
        try
        {
            await Say("@sitground=force");
            Assert.True(await Start.Until(() => corrade.Command("getmovementdata", ("data", "SitOnGround")).Result
                .GetValueOrDefault("data") == "SitOnGround,True"));
        }
        finally
        {
            await corrade.Command("stand");
        }
    }

    [Fact]
    public async Task GetStatusAllListsTheRulesOfEveryObject()
    {
        try
        {
            await Say("@sendim=n,getstatusall:sendim=7126");
            Assert.Equal("/sendim", await Heard("7126"));
        }
        finally
        {
            await Say("@sendim=y");
        }
    }

    [Fact]
    public async Task AnRLVCommandIsNotified()
    {
        var notification = await corrade.By("RLV", () => Say("@versionnum=7127"));
        Assert.Equal("Touch Pad", notification["name"]);
        Assert.Equal("versionnum,,7127", notification["RLV"]);
    }
}
