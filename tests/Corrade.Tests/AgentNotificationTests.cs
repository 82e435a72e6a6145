using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The notifications of the agent's appearance, of scripts and of the agent itself, each subscribed
/// with `notify` and caused by a command of the program or by a happening posted to the stand-in
/// grid.
/// </summary>
[Collection("Running")]
public class AgentNotificationTests(RunningCorrade corrade)
{
    private const string Self = "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51";
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";
    private const string Wave = "/My Inventory/Animations/Wave";
    private const string WaveAsset = "e2000000-0000-4000-8000-000000000041";

    private Task Animate(string item, string action) =>
        corrade.Command("animation", ("type", "inventory"), ("item", item), ("action", action));

    [Theory]
    [InlineData("animation", "animation")]
    [InlineData("avataraction", "action")]
    public async Task AnimationAndAvatarActionTellTheAnimationsPlayed(string type, string field)
    {
        try
        {
            var data = await corrade.By(type, () => Animate(Wave, "start"), d => d[field].Contains(WaveAsset));
            Assert.Contains(WaveAsset, new CSV(data[field]).ToArray());
        }
        finally
        {
            await Animate(Wave, "stop");
        }
    }

    [Fact]
    public async Task AOTellsTheBuiltInAnimationsPlayed()
    {
        var stand = OpenMetaverse.Animations.STAND.ToString();
        try
        {
            var data = await corrade.By("AO",
                () => corrade.Command("animation", ("type", "UUID"), ("item", stand), ("action", "start")));
            Assert.Contains("STAND", new CSV(data["event"]).ToArray());
        }
        finally
        {
            await corrade.Command("animation", ("type", "UUID"), ("item", stand), ("action", "stop"));
        }
    }

    [Fact]
    public async Task AppearanceTellsTheBakedAppearance()
    {
        var data = await corrade.By("appearance", () => corrade.Command("rebake"));
        Assert.Equal((Self, "Corrade", "Resident", "Stand-in Region", "0"),
            (data["id"], data["firstname"], data["lastname"], data["region"], data["version"]));
    }

    [Fact]
    public async Task OutfitTellsWhatWasWorn()
    {
        var data = await corrade.By("outfit", () => corrade.Command("wear", ("wearables", "/My Inventory/Clothing/Jacket")));
        Assert.Equal(("wear", "Jacket"), (data["action"], data["name"]));
    }

    [Fact]
    public async Task ControlTellsTheControlsAScriptTakes()
    {
        var data = await corrade.By("control",
            () => corrade.Happen("scriptcontrol", ("controls", "AGENT_CONTROL_AT_POS"), ("take", "true")));
        Assert.Equal(("True", "False"), (data["take"], data["pass"]));
        Assert.Contains("AGENT_CONTROL_AT_POS", data["controls"]);
    }

    [Fact]
    public async Task DialogTellsTheDialogAScriptShows()
    {
        var data = await corrade.By("dialog", () => corrade.Happen("scriptdialog",
            ("object", "f1000000-0000-4000-8000-000000000013"), ("name", "Touch Pad"), ("owner", "Ann Lee"),
            ("message", "Pick a colour"), ("channel", "-42"), ("buttons", "Red,Blue")));
        Assert.Equal(("Pick a colour", "-42", "Touch Pad", "f1000000-0000-4000-8000-000000000013", Ann, "Ann"),
            (data["message"], data["channel"], data["name"], data["item"], data["owner"], data["firstname"]));
        // the buttons come as a list: its positions each before their button
        Assert.Equal(["index", "0", "Red", "1", "Blue"], new CSV(data["button"]).ToArray());
        await corrade.Command("replytoscriptdialog", ("action", "ignore"), ("dialog", data["id"]));
    }

    [Fact]
    public async Task PermissionTellsThePermissionsAScriptAsksFor()
    {
        var data = await corrade.By("permission", () => corrade.Happen("scriptpermission",
            ("object", "f1000000-0000-4000-8000-000000000014"), ("owner", "Ann Lee"), ("name", "Shelf Script"),
            ("permissions", "Debit, TriggerAnimation")));
        Assert.Equal(("Stand-in Region", "f1000000-0000-4000-8000-000000000014", Ann, "Lee"),
            (data["region"], data["task"], data["owner"], data["lastname"]));
        Assert.Equal(["Debit", "TriggerAnimation"], new CSV(data["permissions"]).ToArray());
        await corrade.Command("replytoscriptpermissionrequest", ("action", "ignore"), ("item", data["item"]),
            ("task", data["task"]));
    }

    [Fact]
    public async Task PreloadTellsTheSoundAnObjectPreloads()
    {
        const string sound = "5a000000-0000-4000-8000-000000000001";
        var data = await corrade.By("preload",
            () => corrade.Happen("preloadsound", ("object", "f1000000-0000-4000-8000-000000000003"),
                ("sound", sound)));
        Assert.Equal((sound, "f1000000-0000-4000-8000-000000000003", Self),
            (data["item"], data["id"], data["owner"]));
    }

    [Fact]
    public async Task URLTellsThePageAnObjectOffers()
    {
        var data = await corrade.By("URL", () => corrade.Happen("loadurl",
            ("object", "f1000000-0000-4000-8000-000000000011"), ("name", "Ann's Lamp"), ("owner", "Ann Lee"),
            ("message", "Read this"), ("URL", "http://127.0.0.1:1/page")));
        Assert.Equal(("Ann's Lamp", "Read this", "http://127.0.0.1:1/page", Ann),
            (data["name"], data["message"], data["URL"], data["owner"]));
    }

    [Fact]
    public async Task BalanceAndEconomyTellAPayment()
    {
        var balance = await corrade.By("balance",
            () => corrade.Command("pay", ("entity", "avatar"), ("agent", Bob), ("amount", "1")));
        Assert.True(int.TryParse(balance["balance"], out _));
        var economy = await corrade.By("economy",
            () => corrade.Command("pay", ("entity", "avatar"), ("agent", Bob), ("amount", "2")));
        Assert.Equal(("2", Self, Bob, "True"),
            (economy["amount"], economy["source"], economy["target"], economy["success"]));
    }

    [Fact]
    public async Task EffectTellsTheEffectTheAgentShows()
    {
        var id = string.Empty;
        var data = await corrade.By("effect", async () =>
            id = (await corrade.Command("setviewereffect", ("effect", "beam"), ("agent", Ann)))["data"]);
        Assert.Equal(("generic", "Beam", Self, Ann), (data["action"], data["effect"], data["source"], data["target"]));
        await corrade.Command("deleteviewereffect", ("effect", "beam"), ("id", id));
    }

    [Fact]
    public async Task LureTellsWhoOffersATeleport()
    {
        var data = await corrade.By("lure",
            () => corrade.Happen("lure", ("agent", "Ann Lee"), ("to", "Corrade Resident"), ("message", "Come over")),
            d => d["message"] == "Come over");
        Assert.Equal("Ann", data["firstname"]);
        Assert.Equal("Lee", data["lastname"]);
        Assert.Equal("1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5", data["agent"]);
    }
}
