using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// RLV commands that an object owned by the agent owner-says ("@behaviour:option=param"), run as
/// the configuration (stubs/CorradeConfiguration.xml) enables RLV with getsitid blacklisted;
/// replies are said on the channel given as the param.
/// </summary>
[Collection("Running")]
public class RLVTests(RunningCorrade corrade)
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

    [Fact]
    public async Task VersionNumAndVersionNumBlAnswerOnTheChannel()
    {
        await Say("@versionnum=7102,versionnumbl=7103");
        Assert.Equal("1230100", await Heard("7102"));
        Assert.Equal("1230100,getsitid", await Heard("7103"));
    }

    [Fact]
    public async Task ABlacklistedBehaviourIsRefused()
    {
        await Say("@getsitid=7104,versionnum=7105");
        Assert.Equal("1230100", await Heard("7105"));
        Assert.Equal(string.Empty, await corrade.Happen("heard", ("channel", "7104")));
    }

    [Fact]
    public async Task GetStatusListsTheObjectsRules()
    {
        await Say("@fly=n,tploc=n,getstatus:fly;|=7106");
        Assert.Equal("|fly", await Heard("7106"));
        await Say("@fly=y,tploc=y");
    }

    [Fact]
    public async Task TpToMovesTheAgent()
    {
        try
        {
            await Say("@tpto:256296/256040/25=force");
            // the teleport command refuses to go where the agent already stands
            Assert.True(await Start.Until(() => corrade.Command("teleport", ("entity", "region"),
                ("region", "Second Region"), ("position", "<40, 40, 25>")).Result.GetValueOrDefault("error") ==
                "destination too close"));
        }
        finally
        {
            await corrade.Command("teleport", ("entity", "region"), ("region", "Stand-in Region"),
                ("position", "<128, 128, 25>"));
        }
    }
}

public class RLVOffTests
{
    [Fact]
    public async Task WithRLVOffAnRLVCommandIsOnlyLogged()
    {
        var before = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Start.Configure("secret", out var ports));
        using var http = new HttpClient();
        async Task<string> Post(int port, params (string, string)[] form)
        {
            using var response = await http.PostAsync($"http://127.0.0.1:{port}/", new FormUrlEncodedContent(
                form.Select(pair => new KeyValuePair<string, string>(pair.Item1, pair.Item2))));
            return await response.Content.ReadAsStringAsync();
        }

        try
        {
            File.WriteAllText("CorradeConfiguration.xml", File.ReadAllText("CorradeConfiguration.xml")
                .Replace("<Enable>true</Enable>\n    <Blacklist>", "<Enable>false</Enable>\n    <Blacklist>"));
            using var cancellation = new CancellationTokenSource();
            var run = Program.Run(cancellation.Token);
            try
            {
                Assert.True(await Start.Until(() => Post(ports.Grid, ("happening", "heard"))
                    .ContinueWith(heard => heard.IsCompletedSuccessfully).Result));
                Assert.True(await Start.Until(() => Post(ports.HTTP, ("command", "ping"), ("group", "MyGroup"),
                    ("password", "mypassword")).ContinueWith(ping => ping.IsCompletedSuccessfully).Result));
                await Post(ports.Grid, ("happening", "chat"), ("from", "Touch Pad"), ("type", "OwnerSay"),
                    ("message", "@versionnum=7101"));
                Assert.Contains("Touch Pad : @versionnum=7101", await DialogsTests.Logged("@versionnum=7101",
                    "OwnerSay", "f1000000-0000-4000-8000-000000000013.txt"));
                Assert.Equal(string.Empty, await Post(ports.Grid, ("happening", "heard"), ("channel", "7101")));
            }
            finally
            {
                cancellation.Cancel();
                await run;
            }
        }
        finally
        {
            Directory.SetCurrentDirectory(before);
        }
    }
}
