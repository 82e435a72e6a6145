using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse.Assets.AssetTypes;

namespace Corrade.Commands.Scripts
{
    public partial class RecompileScript
    {
        /// <summary>
        /// Uploads the script's text to the script inside the primitive; the grid compiles it.
        /// </summary>
        private async Task<CompiledScriptUpdate> UpdateTaskScript(ScriptInput args, AssetScriptText script,
            TaskScriptUpdate scriptUpdate, bool mono, bool run, int millisecondsTimeout)
        {
            var (updated, compiled, messages, asset) = await _corrade.UpdateTaskScript(script.AssetData,
                scriptUpdate.InventoryItem.UUID, scriptUpdate.Primitive.ID, mono, run, millisecondsTimeout,
                _cancellationToken);
            if (!updated)
                throw new CommandException(Error.UnableToUploadItem);
            scriptUpdate.InventoryItem.AssetUUID = asset;
            return new CompiledScriptUpdate
                { InventoryItem = scriptUpdate.InventoryItem, Messages = messages, Compiled = compiled };
        }
    }
}
