/*
 * Creates a landmark inventory item in the agent's landmark folder and returns the new item's UUID
 * and asset UUID as key/value pairs. The name and optional description lengths are checked first,
 * then the folder is located and an asynchronous create request is sent. The request's callback
 * and a timeout continuation both try to complete one TaskCompletionSource, so whichever finishes
 * first decides the result. The configuration reference is swapped on each PropertyChanged event,
 * and Dispose detaches that handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Types;

namespace Corrade.Commands.Inventory
{
    public class CreateLandmark : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public CreateLandmark()
        {
        }

        public CreateLandmark(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription; the handler replaces _configuration with the
            // sender.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "createlandmark";

        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            if (!args.GetAs("name", out string name))
            {
                throw new CommandException(Error.NoNameProvided);
            }

            // This limit holds on every grid: a 64-character name throws NameTooLarge.
            if (name.Length > 63)
            {
                throw new CommandException(Error.NameTooLarge);
            }

            // The description limit applies only on Second Life, so a 200-character description
            // passes on other grids; a missing description stays null and is sent as an empty
            // string.
            if (args.GetAs("description", out string description) &&
                Grid.Helpers.IsSecondLife(_corrade) &&
                description.Length > 127)
            {
                throw new CommandException(Error.DescriptionTooLarge);
            }

            var inventoryFolderUUID = _corrade.Inventory.FindFolderForType(AssetType.Landmark);
            // UUID.Zero means no folder for landmarks exists, which is logged before failing.
            if (inventoryFolderUUID == UUID.Zero)
            {
                _log.Error(new LogMessage(Strings.Could_not_find_default_folder, AssetType.Landmark));
                throw new CommandException(Error.DefaultFolderNotFound);
            }

            var taskCompletionSource = new TaskCompletionSource<bool>();
            InventoryItem inventoryItem = null;
            // A random transaction UUID is used, and the mask grants move, copy, modify and
            // transfer.
            _corrade.Inventory.RequestCreateItem(inventoryFolderUUID, name, description ?? string.Empty,
                AssetType.Landmark,
                UUID.Random(), InventoryType.Landmark,
                PermissionMask.Move | PermissionMask.Copy | PermissionMask.Modify | PermissionMask.Transfer,
                (success, item) =>
                {
                    inventoryItem = item;
                    // TrySetResult lets a callback arriving after the timeout be ignored instead
                    // of throwing.
                    taskCompletionSource.TrySetResult(success);
                }
            );
            // The continuation runs whether the delay ends or is cancelled, so cancellation also
            // completes the source with false.
            _ = Task.Delay(millisecondsTimeout,
                    _cancellationToken)
                .ContinueWith(_ => { return taskCompletionSource.TrySetResult(false); }, CancellationToken.None);
            if (!await taskCompletionSource.Task.ConfigureAwait(false))
            {
                throw new CommandException(Error.UnableToCreateItem);
            }

            // Output alternates keys and values: "item", its UUID, "asset", its asset UUID.
            yield return "item";
            yield return inventoryItem.UUID.ToString();
            yield return "asset";
            yield return inventoryItem.AssetUUID.ToString();
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
