using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The sifts, each applied through a command's sift argument to the rows a database query
/// returns: v,b,v,a,v,b.
/// </summary>
[Collection("Running")]
public class SiftTests(RunningCorrade corrade)
{
    private const string Rows = "SELECT 'b' AS v UNION ALL SELECT 'a' UNION ALL SELECT 'b'";

    private async Task<string[]> Sifted(string sql, params (string Action, string Seed)[] sifts)
    {
        var reply = await corrade.Command("database", ("SQL", sql),
            ("sift", string.Join(",", sifts.Select(s => $"{s.Action},{WebUtility.UrlEncode(s.Seed)}"))));
        Assert.Equal("True", reply["success"]);
        return reply.TryGetValue("data", out var data) ? new CSV(data).ToArray() : [];
    }

    [Theory]
    [InlineData("Reverse", "", "b,v,a,v,b,v")]
    [InlineData("Permute", "-1", "b,v,b,v,a,v")]
    [InlineData("distinct", "", "v,b,a")]
    [InlineData("each", "3", "v,a")]
    [InlineData("count", "options=None&pattern=^v$", "3")]
    [InlineData("match", "options=None&pattern=v,(\\w)", "b,a,b")]
    [InlineData("Permute", "0", "v,b,v,a,v,b")]
    [InlineData("count", "pattern=^v$", "3")]
    [InlineData("match", "pattern=v,(\\w)", "b,a,b")]
    public async Task ASiftReturnsItsPartOfTheData(string action, string seed, string sifted)
    {
        Assert.Equal(sifted.Split(','), await Sifted(Rows, (action, seed)));
    }

    [Fact]
    public async Task MD5HashesTheDataAsCSV()
    {
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("v,b,v,a,v,b"))).ToLowerInvariant();
        Assert.Equal([hash], await Sifted(Rows, ("MD5", "")));
    }

    [Fact]
    public async Task RandomPicksOneEntry()
    {
        var picked = Assert.Single(await Sifted(Rows, ("random", "7")));
        Assert.Contains(picked, new[] { "v", "a", "b" });
    }

    [Fact]
    public async Task HTMLSelectsTheFirstNodeOfAnXPath()
    {
        Assert.Equal(["x"], await Sifted("SELECT '<p><b>x</b><b>y</b></p>' AS h", ("HTML", "//b")));
    }

    [Fact]
    public async Task SiftsChainAndJSONPathReadsTheFirstValue()
    {
        Assert.Equal(["c"], await Sifted("SELECT '{\"a\":{\"b\":\"c\"}}' AS j", ("Reverse", ""), ("JSONPath", "$.a.b")));
    }

    [Fact]
    public async Task JSONPathReadsADocumentThatIsAnArray()
    {
        Assert.Equal(["c"], await Sifted("SELECT '[{\"b\":\"c\"}]' AS j", ("Reverse", ""), ("JSONPath", "$[0].b")));
    }

    [Fact]
    public async Task AnUnknownSiftLeavesNoData()
    {
        Assert.Empty(await Sifted(Rows, ("nosuchsift", "")));
    }
}
