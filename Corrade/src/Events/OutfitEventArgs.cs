using System;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Events
{
    /// <summary>
    /// An item attached, worn, detached or taken off, as the outfit notification reports it.
    /// </summary>
    public class OutfitEventArgs : EventArgs
    {
        public string Action { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UUID Item { get; set; }
        public UUID Asset { get; set; }
        public AssetType Entity { get; set; }
        public UUID Creator { get; set; }
        public Permissions Permissions { get; set; }
        public InventoryType Inventory { get; set; }
        public string Slot { get; set; }
        public bool Replace { get; set; }
    }
}
