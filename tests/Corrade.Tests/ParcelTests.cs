using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The parcel commands against the parcels of "Stand-in Region" (4 metre squares): Corrade Home
/// (0-64, 0-64), Access Lot (64-128, 0-64), Deed Lot (128-192, 0-64), Ann's Sale Lot (192-256, 0-64),
/// Divide Lot (0-128, 64-128), Ann's Garden (128-256, 64-128) and the Commons (0-256, 128-256).
/// </summary>
[Collection("Running")]
public class ParcelTests(RunningCorrade corrade)
{
    internal static string[] Data(System.Collections.Generic.Dictionary<string, string> reply) =>
        reply.TryGetValue("data", out var data) ? new CSV(data).ToArray() : [];

    [Fact]
    public async Task GetParcelDataAnswersTheParcelAtThePosition()
    {
        var reply = await corrade.Command("getparceldata", ("position", "<10, 10, 20>"), ("data", "Name,Area,OwnerID"));
        Assert.Equal("True", reply["success"]);
        Assert.Equal(["Name", "Corrade Home", "Area", "4096", "OwnerID", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"], Data(reply));
    }
}
