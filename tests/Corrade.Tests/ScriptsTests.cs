using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The script dialog and permission request commands through the running program: what they list
/// and how they refuse a dialog or request that no script sent.
/// </summary>
[Collection("Running")]
public class ScriptsTests(RunningCorrade corrade)
{
    [Fact]
    public async Task ScriptDialogsAreListedAndAnUnknownOneIsRefused()
    {
        Assert.Equal("True", (await corrade.Command("replytoscriptdialog", ("action", "purge")))["success"]);
        var listed = await corrade.Command("getscriptdialogs");
        Assert.Equal("True", listed["success"]);
        Assert.False(listed.ContainsKey("data"));

        Assert.Equal("no dialog specified",
            (await corrade.Command("replytoscriptdialog", ("action", "reply")))["error"]);
        Assert.Equal("no matching dialog found", (await corrade.Command("replytoscriptdialog", ("action", "reply"),
            ("dialog", "0f0e0d0c-0000-4000-8000-000000000001"), ("button", "Yes")))["error"]);
        Assert.Equal("unknown action", (await corrade.Command("replytoscriptdialog", ("action", "nosuch")))["error"]);
    }

    [Fact]
    public async Task ScriptPermissionRequestsAreListedAndAnUnknownOneIsRefused()
    {
        Assert.Equal("True",
            (await corrade.Command("replytoscriptpermissionrequest", ("action", "purge")))["success"]);
        var listed = await corrade.Command("getscriptpermissionrequests");
        Assert.Equal("True", listed["success"]);
        Assert.False(listed.ContainsKey("data"));

        Assert.Equal("no item specified",
            (await corrade.Command("replytoscriptpermissionrequest", ("action", "reply")))["error"]);
        Assert.Equal("no task specified", (await corrade.Command("replytoscriptpermissionrequest",
            ("action", "reply"), ("item", "0f0e0d0c-0000-4000-8000-000000000002")))["error"]);
        Assert.Equal("script permission request not found", (await corrade.Command("replytoscriptpermissionrequest",
            ("action", "ignore"), ("item", "0f0e0d0c-0000-4000-8000-000000000002"),
            ("task", "0f0e0d0c-0000-4000-8000-000000000003")))["error"]);
    }
}
