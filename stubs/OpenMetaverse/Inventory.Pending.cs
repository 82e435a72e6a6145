// Part of the stand-in for the OpenMetaverse library: the landmark kind of inventory item.
// pending: owned by issue 7 (inventory)
namespace OpenMetaverse
{
    public partial class InventoryLandmark(UUID itemID) : InventoryItem(itemID);
}
