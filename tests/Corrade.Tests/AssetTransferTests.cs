using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Uploads to and downloads from the stand-in grid's asset store: textures are stored as JPEG 2000
/// and converted from and to PNG, JPEG and Targa on the way.
/// </summary>
[Collection("Running")]
public class AssetTransferTests(RunningCorrade corrade)
{
    private static readonly SKColor[] Swatch = [SKColors.Red, SKColors.Lime, SKColors.Blue, new(10, 20, 30)];

    private static byte[] Image(SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(2, 2);
        for (var i = 0; i < Swatch.Length; ++i) bitmap.SetPixel(i % 2, i / 2, Swatch[i]);
        return bitmap.Encode(format, 100).ToArray();
    }

    [Fact]
    public async Task UploadStoresATextureAsJpeg2000AndMakesAnItemOfIt()
    {
        var reply = await corrade.Command("upload", ("name", "Uploaded Swatch"), ("type", "Texture"),
            ("format", "Jpg"), ("data", Convert.ToBase64String(Image(SKEncodedImageFormat.Jpeg))));
        var keys = reply["data"].Split(',');
        Assert.Equal(2, keys.Length);
        var stored = Convert.FromBase64String((await corrade.Command("download", ("item", keys[0]),
            ("type", "Texture")))["data"]);
        Assert.Equal(new byte[] { 0xFF, 0x4F, 0xFF, 0x51 }, stored[..4]);
        Assert.Equal("script compilation failed", (await corrade.Command("upload", ("name", "Bad Script"),
            ("type", "LSLText"), ("data", Convert.ToBase64String("default {"u8.ToArray()))))["error"]);
        Assert.Equal("no name provided", (await corrade.Command("upload", ("type", "Texture")))["error"]);
    }

    [Fact]
    public async Task DownloadConvertsATextureToTheFormatAsked()
    {
        var item = (await corrade.Command("upload", ("name", "Download Swatch"), ("type", "Texture"),
            ("format", "Png"), ("data", Convert.ToBase64String(Image(SKEncodedImageFormat.Png)))))["data"].Split(',')[0];
        var png = await corrade.Command("download", ("item", item), ("type", "Texture"), ("format", "Png"));
        using var bitmap = SKBitmap.Decode(Convert.FromBase64String(png["data"]));
        Assert.Equal(Swatch, new[] { bitmap.GetPixel(0, 0), bitmap.GetPixel(1, 0), bitmap.GetPixel(0, 1), bitmap.GetPixel(1, 1) });
        var tga = Convert.FromBase64String((await corrade.Command("download", ("item", item), ("type", "Texture"),
            ("format", "Tga")))["data"]);
        Assert.Equal((2, 2, 32), (BitConverter.ToUInt16(tga, 12), BitConverter.ToUInt16(tga, 14), tga[16]));
        var seeded = await corrade.Command("download", ("item", "/My Inventory/Textures/Ad Snapshot"), ("type", "Texture"),
            ("format", "Png"));
        using var snapshot = SKBitmap.Decode(Convert.FromBase64String(seeded["data"]));
        Assert.Equal(new SKColor(200, 40, 40), snapshot.GetPixel(0, 0));
        Assert.Equal("unknown asset type", (await corrade.Command("download",
            ("item", "e1000000-0000-4000-8000-000000000004"), ("type", "Notecard")))["error"]);
        Assert.Equal("no item specified", (await corrade.Command("download", ("type", "Texture")))["error"]);
        // OtherGroup holds no interact permission, so it may not fetch assets
        using var http = new HttpClient();
        using var refused = await http.PostAsync($"http://127.0.0.1:{corrade.Ports.HTTP}/", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["command"] = "download", ["group"] = "OtherGroup",
                ["password"] = "otherpassword", ["item"] = item, ["type"] = "Texture" }));
        Assert.Contains("error=No+Corrade+permissions", await refused.Content.ReadAsStringAsync());
    }
}
