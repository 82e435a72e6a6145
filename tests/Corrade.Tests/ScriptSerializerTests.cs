using Corrade.Serialization;
using OpenMetaverse;
using Xunit;

namespace Corrade.Tests;

public class ScriptSerializerTests
{
    private static readonly UUID Key = UUID.Parse("5b2ee3b8-0c24-4ba6-9d8a-2b6f4bd8e1a7");

    private struct Shape
    {
        public UUID Key;
        public Vector3 Offset;
        public string Name;
        public ParcelFlags Flags;
        public GroupPowers Powers;
        public Material Material;
        public AttachmentPoint Point;
        public float Size { get; set; }
    }

    private static Shape Sample() => new()
    {
        Key = Key, Offset = new Vector3(1, 2.5f, 3), Name = "box", Flags = ParcelFlags.CreateObjects | ParcelFlags.ForSale,
        Powers = default, Material = Material.Glass, Point = AttachmentPoint.Default, Size = 0.5f
    };

    [Fact]
    public void ObjectToCSVWritesTheAskedMembersByNameWithFlagsAsNames()
    {
        Assert.Equal(
            new[] { "Name", "box", "Key", Key.ToString(), "Offset", "<1, 2.5, 3>", "Flags", "CreateObjects", "ForSale", "Size", "0.5" },
            Sample().ObjectToCSV(new[] { "Name", "Key", "Offset", "Flags", "Missing", "", "Size" }));
        // Without a list every field, then every property; an empty flags value names nothing and is left out.
        Assert.Equal(
            new[]
            {
                "Key", Key.ToString(), "Offset", "<1, 2.5, 3>", "Name", "box", "Flags", "CreateObjects", "ForSale",
                "Material", "Glass", "Point", "Default", "Size", "0.5"
            }, Sample().ObjectToCSV());
        Assert.Empty(default(Shape).ObjectToCSV(new[] { "Name" }));
    }

    [Fact]
    public void ObjectFromCSVSetsMembersByNameOnTheReturnedCopy()
    {
        var shape = Sample();
        var other = UUID.Parse("00000000-0000-0000-0000-00000000000a");
        var updated = shape.ObjectFromCSV(new CSV(new[]
        {
            "Key", other.ToString(), "Offset", "<4, 5, 6>", "Size", "2.25", "Name", "", "Unknown", "x"
        }));
        Assert.Equal((other, new Vector3(4, 5, 6), 2.25f, ""), (updated.Key, updated.Offset, updated.Size, updated.Name));
        Assert.Equal("box", shape.Name);
        // Text that does not parse leaves the member as it was.
        updated = shape.ObjectFromCSV(new CSV(new[] { "Key", "not-a-key", "Offset", "<1, 2>", "Size", "big" }));
        Assert.Equal((Key, shape.Offset, 0.5f), (updated.Key, updated.Offset, updated.Size));
    }

    [Fact]
    public void ObjectFromCSVReadsEnumsByNameOrNumberAndFlagsAsNameLists()
    {
        var updated = Sample().ObjectFromCSV(new CSV(new[]
        {
            "Flags", "CreateGroupObjects,ForSale,Unknown", "Powers", "Invite", "Material", "Wood", "Point", "6"
        }));
        Assert.Equal(ParcelFlags.CreateGroupObjects | ParcelFlags.ForSale, updated.Flags);
        Assert.Equal(GroupPowers.Invite, updated.Powers);
        Assert.Equal((Material.Wood, AttachmentPoint.RightHand), (updated.Material, updated.Point));
        // An unknown name of a byte-valued enum writes zero.
        Assert.Equal(Material.Stone, Sample().ObjectFromCSV(new CSV(new[] { "Material", "Cheese" })).Material);
        Assert.Equal(new[] { "Invite", "Eject" },
            (GroupPowers.Invite | GroupPowers.Eject).SerializeObject());
    }
}
