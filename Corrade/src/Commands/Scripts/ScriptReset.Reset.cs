using System;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Scripts;

public partial class ScriptReset
{
    /// <summary>
    /// Resets the script inside the primitive named by "entity", by item key or by exact name.
    /// </summary>
    private async Task ResetScript(ScriptInput args, Primitive primitive, Simulator simulator, int millisecondsTimeout)
    {
        if (!args.GetAs("entity", out string entity))
            throw new CommandException(Error.UnknownEntity);

        var taskInventory = _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                            throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
        var taskItem = UUID.TryParse(entity, out var entityUUID)
            ? taskInventory.FirstOrDefault(item => item.UUID == entityUUID)
            : taskInventory.FirstOrDefault(item => string.Equals(item.Name, entity, StringComparison.Ordinal));
        if (taskItem is not InventoryItem inventoryItem)
            throw new CommandException(Error.UnknownInventoryType);
        if (inventoryItem.AssetType is not (AssetType.LSLText or AssetType.LSLBytecode))
            throw new CommandException(Error.ItemIsNotAScript);

        _corrade.Inventory.RequestScriptReset(simulator, primitive.ID, inventoryItem.UUID);
    }

    /// <summary>
    /// Resets every script inside the primitive.
    /// </summary>
    private async Task ResetAllScripts(Primitive primitive, Simulator simulator, int millisecondsTimeout)
    {
        var taskInventory = _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                            throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
        foreach (var script in taskInventory.OfType<InventoryLSL>())
            _corrade.Inventory.RequestScriptReset(simulator, primitive.ID, script.UUID);
    }
}
