using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Groups;
using Corrade.Logging;
using Corrade.Serialization;
using log4net;
using OpenMetaverse.Types;
using Xunit;
using ConfigurationFile = Corrade.Serialization.CorradeConfiguration.Extensions;

namespace Corrade.Tests;

public class CoreTests
{
    private static readonly Log Log = new(LogManager.GetLogger(typeof(CoreTests).Assembly, "Tests"));

    private static CorradeConfiguration.CorradeConfiguration Configuration(string scriptLanguage)
    {
        var configuration = new CorradeConfiguration.CorradeConfiguration { ScriptLanguage = scriptLanguage };
        configuration.Groups.Group =
        [
            new CorradeConfiguration.Group { Name = "My Group", Password = "plain" },
            new CorradeConfiguration.Group { Name = "Hashed", Password = Utils.SHA1String("hidden").ToUpperInvariant() }
        ];
        return configuration;
    }

    [Fact]
    public void KeyValueInputIsUrlDecodedAndKeepsTheFirstOfARepeatedKey()
    {
        var input = new ScriptInput(Configuration("WAS"));
        Assert.True(input.Process("command=tell&group=My%20Group&message=a%26b%3Dc&message=second"));
        Assert.Equal("My Group", input["group"]);
        Assert.Equal("a&b=c", input["message"]);
        Assert.False(new ScriptInput(Configuration("WAS")).Process(string.Empty));
    }

    [Fact]
    public void JsonInputTurnsArraysIntoStringArraysAndRejectsGarbage()
    {
        var input = new ScriptInput(Configuration("JSON"));
        Assert.True(input.Process("{\"command\":\"tell\",\"avatars\":[\"Ann Lee\",\"Bob Stone\"]}"));
        Assert.Equal("tell", input["command"]);
        Assert.Equal(new[] { "Ann Lee", "Bob Stone" }, input["avatars"]);
        Assert.False(new ScriptInput(Configuration("JSON")).Process("command=tell"));
    }

    [Fact]
    public void CSVQuotesWhatNeedsIt()
    {
        var csv = new CSV(new[] { "plain", "a,b", "say \"hi\"" });
        Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\"", (string)csv);
        Assert.Equal(new[] { "plain", "a,b", "say \"hi\"" }, new CSV((string)csv));
        Assert.Equal(new[] { ("a", "1"), ("b", "2") },
            new CSV("a,1,b,2,odd").ToKeyValue().Select(pair => (pair.Key, pair.Value)));
    }

    [Fact]
    public void OutputIsKeyValueOrJsonByScriptLanguage()
    {
        var result = new System.Collections.Generic.Dictionary<string, object>
            { { "success", "True" }, { "data", new[] { "a b", "c,d" } } };
        Assert.Equal("success=True&data=a+b%2C%22c%2Cd%22", new ScriptOutput(Configuration("WAS")).Process(result));
        Assert.Equal("{\"success\":\"True\",\"data\":[\"a b\",\"c,d\"]}",
            new ScriptOutput(Configuration("JSON")).Process(result));
    }

    [Fact]
    public async Task GroupPasswordsMatchPlainOrAsSHA1()
    {
        var configuration = Configuration("WAS");
        using var corrade = new Corrade(configuration, Log, null, CancellationToken.None);
        var authentication = new Authentication(corrade, configuration, Log, CancellationToken.None);
        Assert.True(await authentication.Authenticate("plain", "my group", CancellationToken.None));
        Assert.True(await authentication.Authenticate("hidden", "Hashed", CancellationToken.None));
        Assert.False(await authentication.Authenticate("Plain", "My Group", CancellationToken.None));
        Assert.False(await authentication.Authenticate("plain", "Unknown", CancellationToken.None));
        Assert.False(await authentication.Authenticate(string.Empty, "My Group", CancellationToken.None));
    }

    [Fact]
    public async Task ConfigurationSavesAndLoadsBack()
    {
        var directory = Path.Combine(Path.GetTempPath(), "corrade-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "CorradeConfiguration.xsd"),
            Path.Combine(directory, "CorradeConfiguration.xsd"));
        Directory.SetCurrentDirectory(directory);

        var configuration = Configuration("JSON");
        configuration.FirstName = "Ann";
        await ConfigurationFile.SaveConfigurationFile(configuration, "CorradeConfiguration.xml", Log,
            CancellationToken.None);
        var (loaded, read) = await ConfigurationFile.LoadConfigurationFile("CorradeConfiguration.xml", Log);
        Assert.True(loaded);
        Assert.Equal("Ann", read.FirstName);
        Assert.Equal("JSON", read.ScriptLanguage);
        Assert.True(read.Groups.TryGet("hashed", out var group));
        Assert.Equal(Utils.SHA1String("hidden").ToUpperInvariant(), group.Password);

        File.WriteAllText("CorradeConfiguration.xml", "<CorradeConfiguration>");
        Assert.False((await ConfigurationFile.LoadConfigurationFile("CorradeConfiguration.xml", Log)).Item1);
    }

    [Fact]
    public async Task ConfigurationWithNoLineBreaksLoads()
    {
        var directory = Path.Combine(Path.GetTempPath(), "corrade-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "CorradeConfiguration.xsd"),
            Path.Combine(directory, "CorradeConfiguration.xsd"));
        Directory.SetCurrentDirectory(directory);

        File.WriteAllText("CorradeConfiguration.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<CorradeConfiguration xmlns=\"urn:corrade-configuration-schema\"><FirstName>Ann</FirstName></CorradeConfiguration>");
        var (loaded, read) = await ConfigurationFile.LoadConfigurationFile("CorradeConfiguration.xml", Log);
        Assert.True(loaded);
        Assert.Equal("Ann", read.FirstName);
    }
}
