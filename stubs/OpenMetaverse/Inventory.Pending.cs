// Part of the stand-in for the OpenMetaverse library: the kinds of inventory items.
// pending: owned by issue 7
namespace OpenMetaverse
{
    public partial class InventoryTexture(UUID itemID) : InventoryItem(itemID);
}
