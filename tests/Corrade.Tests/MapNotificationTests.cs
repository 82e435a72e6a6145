using System;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The "map" notification: the map image and the terrain heights of each region the agent connects to.
/// </summary>
[Collection("Running")]
public class MapNotificationTests(RunningCorrade corrade)
{
    private Task Teleport(string region, string position) =>
        corrade.Command("teleport", ("entity", "region"), ("region", region), ("position", position));

    [Fact]
    public async Task MapCarriesTheRegionsImageAsPngAndItsHeights()
    {
        try
        {
            var data = await corrade.By("map", () => Teleport("Second Region", "<12, 12, 25>"),
                n => n["region"] == "Second Region");
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Convert.FromBase64String(data["texture"]).Take(4));
            var heights = new CSV(data["height"]).ToArray();
            Assert.Equal(256 * 256, heights.Length);
            Assert.All(heights, height => Assert.True(float.Parse(height, System.Globalization.CultureInfo.InvariantCulture) > 0));
        }
        finally
        {
            await corrade.Command("stand");
            await Teleport("Stand-in Region", "<128, 128, 25>");
        }
    }
}
