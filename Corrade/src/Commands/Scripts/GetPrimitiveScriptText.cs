/*
 * Downloads the source text of a script kept in a primitive's task inventory and returns it
 * Base64-encoded. ExecuteCommand reads the optional range and the required item, then finds the
 * primitive through Grid.Services.FindPrimitive. It then reads the required target and picks one
 * task inventory entry by name or by UUID. Only an entry whose asset type is LSLText is accepted,
 * and its bytes, fetched with Grid.Helpers.GetAssetData, are yielded as one string. A
 * configuration subscription made in the constructor keeps _configuration current until Dispose
 * removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Scripts
{
    public class GetPrimitiveScriptText : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetPrimitiveScriptText()
        {
        }

        public GetPrimitiveScriptText(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Removed again in Dispose; the handler replaces _configuration with the object that
            // raised the event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never assigns _configuration, so this check keeps
            // Dispose from throwing a NullReferenceException on instances built that way.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getprimitivescripttext";

        public override IEnumerable<string> Permissions =>
            new[] { "inventory", "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
            Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // Without a range argument, the search radius falls back to the agent's camera far
            // distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs<string>("item", out var item))
                throw new CommandException(Error.NoItemSpecified);

            string? localResult = null;
            var (found, targetPrimitive) = await Grid.Services.FindPrimitive(
                _corrade,
                item,
                range,
                millisecondsTimeout,
                _cancellationToken);

            if (!found)
                throw new CommandException(Error.PrimitiveNotFound);

            // The target is checked only after the primitive search, so a missing target is
            // reported only once the primitive has been found.
            if (!args.GetAs("target", out string target))
                throw new CommandException(Error.NoTargetSpecified);
            // The flag is true when target fails to parse as a UUID, and the script is then
            // matched by exact, case-sensitive name; otherwise it is matched by item UUID. For
            // example, "Door Script" takes the name branch.
            var targetUUID = UUID.Zero; var isUUID = !UUID.TryParse(target, out targetUUID);
            InventoryItem inventoryItem;
            if (isUUID)
            {
                // A null task inventory becomes TaskInventoryCouldNotBeRetrieved. If several
                // entries share the name, the first one wins, and a match that is not an
                // InventoryItem turns into null through the as cast.
                inventoryItem = (_corrade.Inventory.GetTaskInventory(targetPrimitive.ID,
                                     targetPrimitive.LocalID, millisecondsTimeout) ??
                                 throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskScript =>
                        string.Equals(taskScript.Name, target, StringComparison.Ordinal)) as InventoryItem;
            }
            else
            {
                inventoryItem = (_corrade.Inventory.GetTaskInventory(targetPrimitive.ID, targetPrimitive.LocalID,
                                     millisecondsTimeout) ??
                                 throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskScript => taskScript.UUID == targetUUID) as InventoryItem;
            }

            // No match and a match that is not LSL text, such as a notecard, both fail with the
            // same InventoryItemNotFound error.
            if (inventoryItem is not { AssetType: AssetType.LSLText })
                throw new CommandException(Error.InventoryItemNotFound);

            localResult = null;
            var assetData = await Grid.Helpers.GetAssetData(_corrade, group, UUID.Zero, inventoryItem.UUID,
                targetPrimitive.ID, _corrade.Self.AgentID, AssetType.LSLText, millisecondsTimeout,
                _cancellationToken);

            // A null download and a zero-length download both count as failure.
            if (assetData is null || !assetData.Any())
                throw new CommandException(Error.FailedToDownloadAsset);
            // Base64 keeps the raw asset bytes intact inside the string result, whatever text
            // encoding they hold.
            localResult = Convert.ToBase64String(assetData);

            yield return localResult;
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
