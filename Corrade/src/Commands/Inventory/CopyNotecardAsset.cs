/*
 * Copies an item embedded in a notecard into an inventory folder, optionally renames the copy, and
 * yields the new item's UUID. The "asset", "item" and "folder" arguments are validated in order,
 * and the first failure throws its own error. The item must resolve to a notecard and the folder
 * to a folder. The copy request and the optional rename each wait on a completion source. That
 * source is settled true or false by the server callback, or false by a timer, and a false result
 * raises a command error. A confirmed copy then marks the parent folder node for refresh before
 * the UUID is returned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Task = System.Threading.Tasks.Task;

namespace Corrade.Commands.Inventory
{
    public class CopyNotecardAsset : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public CopyNotecardAsset()
        {
        }

        public CopyNotecardAsset(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "copynotecardasset";

        public override IEnumerable<string> Permissions => ["inventory"];

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Validation order decides which error the caller sees; an absent asset is reported
            // before any inventory lookup is attempted.
            if (!args.GetAs("asset", out UUID asset))
                throw new CommandException(Error.InvalidAsset);
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out OpenMetaverse.InventoryBase invBase,
                    out _))
                throw new CommandException(Error.InventoryItemNotFound);
            if (invBase is not InventoryNotecard remoteInventoryNotecardAsset)
                throw new CommandException(Error.UnknownInventoryType);

            if (!args.GetAs(_corrade, "folder", millisecondsTimeout, out OpenMetaverse.InventoryBase itemBase,
                    out _))
                throw new CommandException(Error.FolderNotFound);
            if (itemBase is not InventoryFolder inventoryFolder)
                throw new CommandException(Error.FolderNotFound);

            // Whichever of the callback or the timer continuation settles this first wins, because
            // both use TrySetResult.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            OpenMetaverse.InventoryBase invBase2 = null;

            // The callback stores the copied entry before settling the task, so invBase2 is set
            // whenever the await returns true.
            void InventoryBaseCallBack(OpenMetaverse.InventoryBase inventoryBase)
            {
                invBase2 = inventoryBase;
                taskCompletionSource.TrySetResult(true);
            }

            _corrade.Inventory.RequestCopyItemFromNotecard(UUID.Zero, remoteInventoryNotecardAsset.UUID,
                inventoryFolder.UUID,
                asset, InventoryBaseCallBack);
            // ContinueWith without options also runs when the delay is cancelled, so cancelling
            // the token settles the wait with false instead of leaving it pending.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(task => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            if (!await taskCompletionSource.Task)
                throw new CommandException(Error.FailedToDownloadAsset);

            // Update the item with any user-supplied parameters.
            if (invBase2 is InventoryItem updateInventoryItem &&
                args.GetAs("name", out string name))
            {
                // This renames the same object that updateInventoryItem refers to, so the renamed
                // item is what gets sent to the server.
                invBase2.Name = name;
                var itemUpdatedSuccess = new TaskCompletionSource<bool>();

                // A false result from the server and a timeout both lead to the same update error.
                void InventoryOnItemUpdated(bool state) => itemUpdatedSuccess.TrySetResult(state);

                _corrade.Inventory.RequestUpdateItem(updateInventoryItem, InventoryOnItemUpdated);
                // Like the copy, this wait is settled with false once the timeout passes.
                Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(task => itemUpdatedSuccess.TrySetResult(false),
                    CancellationToken.None);
                if (!await itemUpdatedSuccess.Task)
                    throw new CommandException(Error.CouldNotUpdateInventoryItem);
            }

            // The parent lookup uses the copied entry, so the refresh targets the folder that
            // received the copy, whether or not it was renamed.
            var parentNode = _corrade.Inventory.Store.GetNodeFor(invBase2.ParentUUID);

            // Request an update for the parent.
            if (parentNode is not null)
                parentNode.NeedsUpdate = true;

            // The item has been copied from the server.
            yield return invBase2.UUID.ToString();
        }

        /// <summary>
        /// Swaps in the configuration instance that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
