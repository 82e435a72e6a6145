// Part of the stand-in for the OpenMetaverse library: the inventory item kinds the commands of the
// agent ask for.
// pending: owned by issue 7 (inventory)
namespace OpenMetaverse
{
    public partial class InventoryTexture(UUID itemID) : InventoryItem(itemID);
}
