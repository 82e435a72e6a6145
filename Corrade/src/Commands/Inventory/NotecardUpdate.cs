/*
 * Property holders for a notecard update: the base type carries the inventory item, and the task
 * variant adds a primitive and a creation flag.
 */
using OpenMetaverse;
using OpenMetaverse.Primitives;
namespace Corrade.Commands.Inventory
{
    internal class NotecardUpdate
    {
        public InventoryItem InventoryItem { get; set; }

        public NotecardUpdate()
        {
        }
    }

    internal class TaskNotecardUpdate : NotecardUpdate
    {
        public Primitive Primitive { get; set; }

        public bool TaskCreated { get; set; }

        public TaskNotecardUpdate()
        {
        }
    }
}
