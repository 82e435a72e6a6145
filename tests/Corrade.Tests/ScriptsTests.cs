using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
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

    [Fact]
    public async Task ADialogAScriptShowsIsListedUntilAnswered()
    {
        await corrade.Happen("scriptdialog", ("object", "f1000000-0000-4000-8000-000000000001"),
            ("owner", "Ann Lee"), ("message", "Open the box?"), ("channel", "7"), ("buttons", "Yes,No"));
        string dialog = null;
        Assert.True(await Start.Until(() =>
        {
            var data = new CSV(corrade.Command("getscriptdialogs").Result.GetValueOrDefault("data") ?? "").ToList();
            var at = data.IndexOf("Open the box?");
            if (at < 0) return false;
            dialog = data[data.IndexOf("id", at) + 1];
            return true;
        }));

        Assert.Equal("True", (await corrade.Command("replytoscriptdialog", ("action", "reply"), ("dialog", dialog),
            ("button", "No")))["success"]);
        Assert.DoesNotContain(dialog,
            new CSV((await corrade.Command("getscriptdialogs")).GetValueOrDefault("data") ?? "").ToArray());
    }

    [Fact]
    public async Task APermissionRequestOfAScriptIsListedUntilAnswered()
    {
        await corrade.Happen("scriptpermission", ("object", "f1000000-0000-4000-8000-000000000002"),
            ("owner", "Ann Lee"), ("name", "Lid Script"), ("permissions", "TakeControls"));
        List<string> data = null;
        Assert.True(await Start.Until(() =>
            (data = new CSV(corrade.Command("getscriptpermissionrequests").Result.GetValueOrDefault("data") ?? "")
                .ToList()).Contains("Lid Script")));
        var at = data.IndexOf("Lid Script");
        var item = data[data.IndexOf("item", at) + 1];
        var task = data[data.IndexOf("task", at) + 1];
        Assert.Equal("f1000000-0000-4000-8000-000000000002", task);

        Assert.Equal("True", (await corrade.Command("replytoscriptpermissionrequest", ("action", "reply"),
            ("item", item), ("task", task), ("permissions", "TakeControls")))["success"]);
        Assert.DoesNotContain("Lid Script",
            new CSV((await corrade.Command("getscriptpermissionrequests")).GetValueOrDefault("data") ?? "").ToArray());
    }
}
