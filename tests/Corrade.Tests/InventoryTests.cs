using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The inventory commands against Corrade Resident's inventory in the stand-in grid; each test
/// works on items of its own.
/// </summary>
[Collection("Running")]
public class InventoryTests(RunningCorrade corrade)
{
    private async Task<string[]> Data(string command, params (string, string)[] arguments)
    {
        var reply = await corrade.Command(command, arguments);
        Assert.True(reply["success"] == "True", reply.GetValueOrDefault("error"));
        return reply.GetValueOrDefault("data", string.Empty).Split(',');
    }

    private Task<string[]> Search(string pattern) => Data("searchinventory", ("pattern", pattern));

    private const string Root = "/My Inventory";

    [Fact]
    public async Task SearchInventoryFindsItemsOfTheGivenType()
    {
        Assert.Equal(["Animation", "Wave", "e1000000-0000-4000-8000-000000000041"],
            await Data("searchinventory", ("pattern", "^Wave$"), ("type", "Animation")));
        Assert.Equal([""], await Data("searchinventory", ("pattern", "^Wave$"), ("type", "Notecard")));
        Assert.Equal("could not compile regular expression",
            (await corrade.Command("searchinventory", ("pattern", "(")))["error"]);
    }

    [Fact]
    public async Task GetInventoryPathNamesThePathOfAKeyAndOfAPattern()
    {
        Assert.Equal(["My Inventory/Notecards/Welcome"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", "e1000000-0000-4000-8000-000000000004")));
        Assert.Contains("My Inventory/Clothing/Party/Party Shirt",
            await Data("getinventorypath", ("type", "pattern"), ("pattern", "^Party Shirt$")));
    }

    [Fact]
    public async Task RemoveItemRemovesTheItem()
    {
        await Data("removeitem", ("item", $"{Root}/Notecards/Old Note"));
        Assert.Equal([""], await Search("^Old Note$"));
        Assert.Equal("inventory item not found",
            (await corrade.Command("removeitem", ("item", $"{Root}/Notecards/Old Note")))["error"]);
    }

    [Fact]
    public async Task RenameItemRenamesEveryMatch()
    {
        await Data("renameitem", ("item", "Rename Me"), ("name", "Renamed"));
        Assert.Equal("e1000000-0000-4000-8000-000000000052", (await Search("^Renamed$"))[2]);
    }

    [Fact]
    public async Task TrashItemMovesTheItemToTheTrash()
    {
        await Data("trashitem", ("item", "e1000000-0000-4000-8000-000000000051"));
        Assert.Equal(["My Inventory/Trash/Trash Me"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", "e1000000-0000-4000-8000-000000000051")));
    }

    [Fact]
    public async Task EmptyTrashRemovesWhatTheTrashHolds()
    {
        await Data("emptytrash");
        Assert.Equal([""], await Search("^Junk$"));
    }

    [Fact]
    public async Task CreateLandmarkCreatesALandmarkInTheLandmarksFolder()
    {
        var landmark = await Data("createlandmark", ("name", "Here"));
        Assert.Equal(["My Inventory/Landmarks/Here"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", landmark[1])));
        Assert.Equal("Landmark", (await Search("^Here$"))[0]);
        Assert.Equal("no name provided", (await corrade.Command("createlandmark"))["error"]);
    }

    [Fact]
    public async Task CreateNotecardCreatesANotecardWithTheText()
    {
        var notecard = await Data("createnotecard", ("name", "Fresh"), ("entity", "text"), ("text", "Hello"),
            ("attachments", $"lm,{Root}/Notecards/Welcome"));
        Assert.Equal(["My Inventory/Notecards/Fresh"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", notecard[1])));
        Assert.Equal("no permissions for item", (await corrade.Command("createnotecard", ("name", "Bad"),
            ("entity", "text"), ("attachments", $"x,{Root}/Notecards/No Transfer")))["error"]);
    }

    [Fact]
    public async Task UpdateNotecardUploadsANewBody()
    {
        var updated = await Data("updatenotecard", ("type", "agent"), ("target", "Update Me"),
            ("item", $"{Root}/Notecards/Update Me"), ("entity", "text"), ("data", "New body"),
            ("attachments", $"lm,{Root}/Notecards/Welcome"));
        var copy = await Data("copynotecardasset", ("asset", "e1000000-0000-4000-8000-000000000004"),
            ("item", $"{Root}/Notecards/Update Me"), ("folder", $"{Root}/Landmarks"));
        Assert.Equal(["My Inventory/Landmarks/Welcome"], await Data("getinventorypath", ("type", "UUID"), ("UUID", copy[0])));
        Assert.Equal("e1000000-0000-4000-8000-000000000055", updated[1]);
        Assert.NotEqual("e2000000-0000-4000-8000-000000000004", updated[3]);
        Assert.Equal("unknown update type", (await corrade.Command("updatenotecard", ("type", "other")))["error"]);
    }

    [Fact]
    public async Task CopyNotecardAssetCopiesTheEmbeddedItem()
    {
        var copy = await Data("copynotecardasset", ("asset", "e3000000-0000-4000-8000-000000000001"),
            ("item", $"{Root}/Notecards/Card With Item"), ("folder", $"{Root}/Landmarks"));
        Assert.Equal(["My Inventory/Landmarks/Embedded Landmark"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", copy[0])));
        Assert.Equal("unknown inventory type", (await corrade.Command("copynotecardasset",
            ("asset", "e3000000-0000-4000-8000-000000000001"), ("item", $"{Root}/Animations/Dance")))["error"]);
    }

    [Fact]
    public async Task GiveOffersTheItemToAnAgent()
    {
        await Data("give", ("item", $"{Root}/Notecards/Gift"), ("entity", "avatar"), ("firstname", "Ann"),
            ("lastname", "Lee"));
        await Data("give", ("item", $"{Root}/#RLV"), ("entity", "avatar"), ("firstname", "Ann"), ("lastname", "Lee"));
        Assert.Equal("no permissions for item", (await corrade.Command("give",
            ("item", $"{Root}/Notecards/No Transfer"), ("entity", "avatar"), ("firstname", "Ann"),
            ("lastname", "Lee")))["error"]);
    }

    [Fact]
    public async Task WearWearsTheJacket()
    {
        Assert.Equal([""], await Data("wear", ("wearables", $"{Root}/Clothing/Jacket")));
        Assert.Contains("Jacket", await Data("getwearables"));
        Assert.Equal([$"{Root}/Objects/Hat"], await Data("wear", ("wearables", $"{Root}/Objects/Hat")));
    }

    [Fact]
    public async Task AttachWearsTheHatOnTheHead()
    {
        Assert.Equal([""], await Data("attach", ("attachments", $"Head,{Root}/Objects/Hat")));
        var attachments = await Data("getattachments");
        Assert.Equal("Hat", attachments[attachments.ToList().IndexOf("Head") + 1]);
        Assert.Equal([$"{Root}/Objects/Hat"], await Data("attach", ("attachments", $"Nowhere,{Root}/Objects/Hat")));
    }

    [Fact]
    public async Task DetachTakesTheWatchOff()
    {
        Assert.Equal([""], await Data("detach", ("type", "slot"), ("attachments", "LeftHand")));
        Assert.DoesNotContain("Watch", await Data("getattachments"));
        Assert.Equal("unknown type", (await corrade.Command("detach", ("type", "other"), ("attachments", "x")))["error"]);
    }

    [Fact]
    public async Task ChangeAppearanceWearsTheFolderAndKeepsTheBodyParts()
    {
        await Data("changeappearance", ("folder", $"{Root}/Clothing/Party"));
        var wearables = await Data("getwearables");
        Assert.Contains("Party Shirt", wearables);
        Assert.Single(wearables, value => value == "Shirt");
        Assert.Contains("Shape", wearables);
        Assert.Equal("folder not found",
            (await corrade.Command("changeappearance", ("folder", $"{Root}/Nowhere")))["error"]);
    }

    [Fact]
    public async Task GetInventoryOffersListsAnOfferAndTheItemLandsInItsFolder()
    {
        var item = await corrade.Happen("inventoryoffer", ("agent", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"),
            ("from", "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5"), ("name", "Offered Card"), ("type", "Notecard"));
        string[] offers = [];
        for (var i = 0; i < 50 && !offers.Contains("Offered Card"); ++i, await Task.Delay(100))
            offers = await Data("getinventoryoffers");
        Assert.Equal(["firstname", "Ann", "lastname", "Lee", "type", "Notecard", "message", "Offered Card"], offers[..8]);
        Assert.Equal(["My Inventory/Notecards/Offered Card"],
            await Data("getinventorypath", ("type", "UUID"), ("UUID", item)));
    }

    [Fact]
    public async Task GetInventoryDataReadsTheAskedFields()
    {
        Assert.Equal(["Name", "Welcome", "Description", "A first notecard"], await Data("getinventorydata",
            ("item", $"{Root}/Notecards/Welcome"), ("data", "Name,Description")));
        Assert.Equal("inventory item not found",
            (await corrade.Command("getinventorydata", ("item", $"{Root}/Nowhere")))["error"]);
    }

    [Fact]
    public async Task SetInventoryDataAndBatchSetInventoryDataWriteTheFields()
    {
        await Data("setinventorydata", ("item", $"{Root}/Notecards/Set Data"), ("data", "Description,Changed"));
        Assert.Equal(["Description", "Changed"], await Data("getinventorydata",
            ("item", $"{Root}/Notecards/Set Data"), ("data", "Description")));
        Assert.Equal(["e1000000-0000-4000-8000-000000000056"], await Data("batchsetinventorydata",
            ("item", "e1000000-0000-4000-8000-000000000056,nowhere"), ("data", "Description,Batched")));
        Assert.Equal(["Description", "Batched"], await Data("getinventorydata",
            ("item", $"{Root}/Notecards/Set Data"), ("data", "Description")));
    }

    [Fact]
    public async Task GetAssetDataDecodesTheNotecard()
    {
        Assert.Equal(["BodyText", "Welcome to the stand-in grid."], await Data("getassetdata",
            ("item", $"{Root}/Notecards/Welcome"), ("type", "Notecard"), ("data", "BodyText")));
        Assert.Equal("failed to download asset", (await corrade.Command("getassetdata",
            ("item", $"{Root}/Notecards/Welcome"), ("type", "Animation")))["error"]);
    }
}
