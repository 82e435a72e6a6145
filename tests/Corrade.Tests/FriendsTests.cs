using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

[Collection("Running")]
public class FriendsTests(RunningCorrade corrade)
{
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";

    [Fact]
    public async Task GetFriendsListNamesEachFriendWithItsKey()
    {
        Assert.Equal($"Ann Lee,{Ann}", (await corrade.Command("getfriendslist"))["data"]);
    }

    [Fact]
    public async Task GetFriendshipRequestsListsAnOfferFromTheGrid()
    {
        var session = await corrade.Happen("friendshipoffer", ("from", "Bob Stone"), ("to", "Corrade Resident"));
        Assert.Equal($"Bob Stone,{Bob},{session}", (await corrade.Command("getfriendshiprequests"))["data"]);
    }

    [Fact]
    public async Task GrantFriendRightsGrantsOnlyToFriends()
    {
        Assert.Equal("True", (await corrade.Command("grantfriendrights", ("agent", Ann),
            ("rights", "CanSeeOnline,CanSeeOnMap,CanModifyObjects")))["success"]);
        Assert.Equal("friend not found",
            (await corrade.Command("grantfriendrights", ("firstname", "Bob"), ("lastname", "Stone")))["error"]);
        Assert.Equal("MyFriendRights,CanSeeOnline,CanSeeOnMap,CanModifyObjects",
            (await corrade.Command("getfrienddata", ("agent", Ann), ("data", "MyFriendRights")))["data"]);
    }

    [Fact]
    public async Task GetFriendDataAnswersOnlyForAFriend()
    {
        Assert.Equal("Name,Ann Lee,IsOnline,True",
            (await corrade.Command("getfrienddata", ("agent", Ann), ("data", "Name,IsOnline")))["data"]);
        Assert.Equal("friend not found", (await corrade.Command("getfrienddata", ("agent", Bob)))["error"]);
    }
}
