using System;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The script commands against the scripts inside the stand-in grid's "Script Box", which the agent
/// owns: each test works on a script of its own. The stand-in grid compiles by checking that the
/// brackets pair up and that there is a default state.
/// </summary>
[Collection("Running")]
public class ScriptCommandTests(RunningCorrade corrade)
{
    private const string Hello = "default\n{\n    state_entry()\n    {\n        llSay(0, \"Hello, Avatar!\");\n    }\n}\n";
    private const string Broken = "default\n{\n    touch_start(integer n)\n    {\n}\n";
    private static readonly (string, string) Box = ("item", "Script Box");

    private async Task<string> Text(string script)
    {
        var data = (await corrade.Command("getprimitivescripttext", Box, ("target", script)))["data"];
        return Encoding.UTF8.GetString(Convert.FromBase64String(data));
    }

    private async Task<string> Running(string script)
    {
        return (await corrade.Command("getscriptrunning", Box, ("entity", script)))["data"];
    }

    [Fact]
    public async Task GetPrimitiveScriptTextReadsTheTextOfAScriptInsideAnObject()
    {
        Assert.Equal(Hello, await Text("Reader Script"));
        Assert.Equal("inventory item not found",
            (await corrade.Command("getprimitivescripttext", Box, ("target", "Script Notes")))["error"]);
        Assert.Equal("no target specified", (await corrade.Command("getprimitivescripttext", Box))["error"]);
    }

    [Fact]
    public async Task GetScriptRunningTellsWhetherAScriptRuns()
    {
        Assert.Equal("True", await Running("Reader Script"));
        Assert.Equal("False", await Running("Stopped Script"));
        Assert.Equal("item is not a script",
            (await corrade.Command("getscriptrunning", Box, ("entity", "Script Notes")))["error"]);
        Assert.Equal("unknown inventory type",
            (await corrade.Command("getscriptrunning", Box, ("entity", "No Such Script")))["error"]);
    }

    [Fact]
    public async Task SetScriptRunningStopsAndStartsAScriptOrAll()
    {
        Assert.Equal("True",
            (await corrade.Command("setscriptrunning", Box, ("all", "true"), ("action", "stop")))["success"]);
        Assert.Equal("False", await Running("Switch Script"));
        await corrade.Command("setscriptrunning", Box, ("entity", "Switch Script"), ("action", "start"));
        Assert.Equal("True", await Running("Switch Script"));
        await corrade.Command("setscriptrunning", Box, ("all", "true"), ("action", "start"));
        await corrade.Command("setscriptrunning", Box, ("entity", "Stopped Script"), ("action", "stop"));
        Assert.Equal("unknown action",
            (await corrade.Command("setscriptrunning", Box, ("entity", "Switch Script")))["error"]);
    }

    [Fact]
    public async Task ScriptResetResetsOneOrAllScripts()
    {
        Assert.Equal("True", (await corrade.Command("scriptreset", Box, ("entity", "Reset Script")))["success"]);
        Assert.Equal("True", (await corrade.Command("scriptreset", Box, ("all", "true")))["success"]);
        Assert.Equal("item is not a script",
            (await corrade.Command("scriptreset", Box, ("entity", "Script Notes")))["error"]);
    }

    [Fact]
    public async Task CompileScriptCompilesTextAndTellsItsErrors()
    {
        Assert.Equal("True", (await corrade.Command("compilescript", ("entity", "text"), ("data", Hello)))["success"]);
        var failed = await corrade.Command("compilescript", ("entity", "text"), ("data", Broken));
        Assert.Equal("script compilation failed", failed["error"]);
        Assert.Equal("\"(1, 0) : ERROR : '{' is never closed\"", failed["data"]);
        Assert.Equal("unknown entity", (await corrade.Command("compilescript", ("data", Hello)))["error"]);
    }

    [Fact]
    public async Task RecompileScriptCompilesTheScriptsTextAgain()
    {
        var reply = await corrade.Command("recompilescript", Box, ("target", "Recompile Script"));
        Assert.StartsWith("item,f2000000-0000-4000-8000-000000000095,asset,", reply["data"]);
        Assert.EndsWith("compiled,True", reply["data"]);
        Assert.DoesNotContain("e2000000-0000-4000-8000-000000000091", reply["data"]);
        Assert.Equal(Hello, await Text("Recompile Script"));
    }

    [Fact]
    public async Task UpdateScriptStoresNewTextThatAFailedCompileStops()
    {
        const string touched = "default { touch_start(integer n) { llSay(0, \"Touched\"); } }";
        var reply = await corrade.Command("updatescript", ("type", "task"), Box, ("target", "Update Script"),
            ("entity", "text"), ("data", touched));
        Assert.EndsWith("compiled,True", reply["data"]);
        Assert.Equal(touched, await Text("Update Script"));
        reply = await corrade.Command("updatescript", ("type", "task"), Box, ("target", "Update Script"),
            ("entity", "text"), ("data", Broken));
        Assert.EndsWith("compiled,False", reply["data"]);
        Assert.Equal("False", await Running("Update Script"));
        Assert.Equal("unknown update type", (await corrade.Command("updatescript", Box))["error"]);
    }
}
