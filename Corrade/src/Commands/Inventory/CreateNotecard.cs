/*
 * Creates a notecard in the bot's inventory and returns its item and asset UUIDs. The command
 * first checks any attachment items it was given. It then creates an empty notecard item in the
 * default notecard folder and uploads a one-line placeholder body to it. Next it builds the real
 * body from a file, literal text or base64 asset data, and uploads that over the placeholder. Each
 * server round trip is turned into an awaitable result: the callback completes a
 * TaskCompletionSource, or a timed delay completes it with false. The configuration reference is
 * kept current through PropertyChanged until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.Types;

namespace Corrade.Commands.Inventory
{
    public class CreateNotecard : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender of each
        /// change notification.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// This constructor leaves every field at its default, so _configuration stays null; that
        /// is why Dispose checks it before unsubscribing.
        /// </summary>
        public CreateNotecard()
        {
        }

        public CreateNotecard(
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
            // This subscription is undone in Dispose, so the handler does not keep the
            // configuration pointing at a disposed command.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "createnotecard";
        /// <summary>
        /// Callers need the "inventory" permission to run this command.
        /// </summary>
        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // The return value is ignored, so the out value is used whether or not the argument
            // was supplied. It is compared against NoPermissions further down to pick the
            // next-owner mask.
            args.GetAs("permissions", out OpenMetaverse.Permissions permissionsArgument);

            // OrderedDictionary keeps attachments in the order they were given and is keyed by
            // each CSV key. A repeated key makes Add throw an ArgumentException.
            var attachedItems = new OrderedDictionary();
            if (args.GetAs("attachments", out CSV attachments))
            {
                // Go through all items and check they are in range and permissions are set.
                foreach (var item in attachments.ToKeyValue())
                {
                    // Each CSV pair gives a key, which becomes the attachment key, and a value,
                    // which is used to look up the inventory item.
                    var itemArgument = item.Value;
                    var itemKeyArgument = item.Key;
                    // Find the item in the inventory.
                    var inventoryBase =
                        await Grid.Inventory.GetInventoryBase(_corrade, itemArgument, millisecondsTimeout,
                            _cancellationToken);

                    // If it's not an item, throw.
                    if (inventoryBase is not InventoryItem asItem)
                        throw new CommandException(Error.InventoryItemNotFound, itemArgument);

                    // Check whether the next owner can modify, copy and transfer the item.
                    if (!asItem.Permissions.NextOwnerMask.HasFlag(PermissionMask.Modify | PermissionMask.Transfer |
                                                                  PermissionMask.Copy))
                        throw new CommandException(Error.NoPermissionsForItem, itemArgument);

                    // Add item to dictionary.
                    attachedItems.Add(itemKeyArgument, asItem);
                }
            }

            // Get name argument, the only required argument.
            if (!args.GetAs("name", out string notecardNameArgument))
                throw new CommandException(Error.NoNameProvided);

            // Get the description argument.
            if (args.GetAs("description", out string notecardDescriptionArgument)
                &&
                Grid.Helpers.IsSecondLife(_corrade) && notecardDescriptionArgument.Length >
                127)
                throw new CommandException(Error.DescriptionTooLarge);

            // Create the inventory item where the notecard will be placed.
            var createNotecardEvent = new TaskCompletionSource<bool>();
            var inventoryItem = new InventoryItem(UUID.Zero);
            // Notecards are created in the folder the inventory reports for the Notecard asset
            // type; UUID.Zero means no such folder was found.
            var defaultFolderUUID = _corrade.Inventory.FindFolderForType(AssetType.Notecard);
            if (defaultFolderUUID == UUID.Zero)
            {
                _log.Error(
                    new LogMessage(Strings.Could_not_find_default_folder, AssetType.Notecard));
                throw new CommandException(Error.DefaultFolderNotFound);
            }

            // When the permissions argument equals NoPermissions, the next owner gets Transfer
            // only; otherwise the argument's next-owner mask is used.
            _corrade.Inventory.RequestCreateItem(defaultFolderUUID, notecardNameArgument,
                notecardDescriptionArgument, AssetType.Notecard, UUID.Random(), InventoryType.Notecard,
                permissionsArgument == OpenMetaverse.Permissions.NoPermissions
                    ? PermissionMask.Transfer
                    : permissionsArgument.NextOwnerMask, (success, createdItem) =>
                {
                    // Store the created notecard as this is what we will work on from now on.
                    inventoryItem = createdItem;
                    // TrySetResult lets the callback or the timeout, whichever comes first, decide
                    // the outcome; the later call is silently ignored.
                    createNotecardEvent.TrySetResult(success);
                });

            // ContinueWith with no options runs whether the delay completes or is cancelled. So
            // cancellation also ends the wait with false rather than hanging. The delay task
            // itself is not awaited.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => createNotecardEvent.TrySetResult(false), CancellationToken.None);
            if (!await createNotecardEvent.Task)
                throw new CommandException(Error.UnableToCreateItem);

            // Create a place-holder for the body of the notecard.
            var notecardBody = new AssetNotecard { BodyText = "\n" };
            // Encode serialises BodyText into AssetData, which is the payload uploaded next.
            notecardBody.Encode();

            // Upload the placeholder asset to the created inventory.
            var uploadNotecardAssetEvent = new TaskCompletionSource<bool>();
            // The callback may return different item and asset UUIDs, so both are copied back onto
            // inventoryItem before the final upload uses them.
            _corrade.Inventory.RequestUploadNotecardAsset(notecardBody.AssetData, inventoryItem.UUID,
                (completed, status, itemUUID, assetUUID) =>
                {
                    inventoryItem.UUID = itemUUID;
                    inventoryItem.AssetUUID = assetUUID;
                    uploadNotecardAssetEvent.TrySetResult(completed);
                });
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => uploadNotecardAssetEvent.TrySetResult(false), CancellationToken.None);
            if (!await uploadNotecardAssetEvent.Task)
                throw new CommandException(Error.UnableToCreateItem);

            // Get the temporary flag.
            if (!args.GetAs("temporary", out bool notecardTemporary))
                notecardTemporary = false;

            // Get the entity to create the notecard from.
            var notecardText = string.Empty;
            args.GetAs("entity", out string entity);
            // A missing entity argument leaves a null string, which falls through to the default
            // branch and is rejected as an unknown entity.
            switch (entity)
            {
                // Reading local files requires the group to hold the "system" permission as well
                // as "inventory".
                case "file":
                    // Do security checks if working off a file.
                    if (!group.Permissions.Contains("system"))
                        throw new CommandException(Error.NoCorradePermissions);

                    // Extract the path argument.
                    if (!args.GetAs("path", out string notecardPath))
                        throw new CommandException(Error.NoPathProvided);

                    // Read the contents of the file.
                    try
                    {
                        // FileShare.ReadWrite lets the read succeed even while another process has
                        // the file open for writing.
                        await using (var sourceFileStream = new FileStream(notecardPath, FileMode.Open,
                                         FileAccess.Read, FileShare.ReadWrite))
                        using (var streamReader = new StreamReader(sourceFileStream))
                        {
                            notecardText = await streamReader.ReadToEndAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure, from a missing file to a denied access, is reported as
                        // UnableToReadFile with the exception message attached.
                        throw new CommandException(Error.UnableToReadFile, ex.Message);
                    }

                    break;
                case "text":
                    // With no text argument, the body defaults to a single newline, the same as
                    // the placeholder.
                    if (!args.GetAs("text", out string notecardBodyLiteral))
                        notecardBodyLiteral = "\n";
                    notecardText = notecardBodyLiteral;
                    break;
                case "asset":
                    // Obtain the data argument.
                    if (!args.GetAs("data", out CSV assetData))
                        assetData = new CSV();
                    // Attempt to decode the base64 encoded data.
                    byte[] data;
                    try
                    {
                        // The CSV argument is cast to a string before decoding, so a malformed
                        // base64 value raises a FormatException, which is reported as
                        // InvalidAssetData.
                        data = Convert.FromBase64String((string)assetData);
                    }
                    catch (Exception ex)
                    {
                        throw new CommandException(Error.InvalidAssetData, ex.Message);
                    }

                    // Data cannot be zero-length.
                    if (data.Length == 0)
                        throw new CommandException(Error.EmptyAssetData);

                    // Try to create an asset from the data.
                    var asset = new AssetNotecard { AssetData = data };
                    // Decode returning false means the bytes do not parse as notecard data.
                    if (!asset.Decode())
                        throw new CommandException(Error.InvalidAssetData);

                    // Only the decoded body text is kept; the notecard is rebuilt below together
                    // with the attachments from this command.
                    notecardText = asset.BodyText;
                    break;
                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            // Create the notecard body.
            var notecardBodyAsset = Grid.Helpers.CreateNotecardWithAttachments(notecardText, attachedItems);
            // The body limit below applies on Second Life only and counts UTF-8 bytes, not
            // characters. For example, 40,000 two-byte characters make 80,000 bytes and are
            // rejected.
            notecardBodyAsset.Temporary = notecardTemporary;

            // Make sure that the notecard body does not exceed the maximum length.
            if (Grid.Helpers.IsSecondLife(_corrade) &&
                Encoding.UTF8.GetByteCount(notecardBodyAsset.BodyText) >
                65536)
                throw new CommandException(Error.NotecardMessageBodyTooLarge);

            // Replace the placeholder with the notecard body.
            var dataUploadNotecardAssetEvent = new TaskCompletionSource<bool>();
            // This second upload targets the same item as the placeholder, so the notecard's
            // content is replaced and no new item is created.
            _corrade.Inventory.RequestUploadNotecardAsset(notecardBodyAsset.AssetData, inventoryItem.UUID,
                (completed, status, itemUUID, assetUUID) =>
                {
                    inventoryItem.UUID = itemUUID;
                    inventoryItem.AssetUUID = assetUUID;
                    dataUploadNotecardAssetEvent.TrySetResult(completed);
                });
            // The same timeout pattern applies here; a timeout surfaces as UnableToUploadItemData,
            // not as UnableToCreateItem.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => dataUploadNotecardAssetEvent.TrySetResult(false), CancellationToken.None);
            if (!await dataUploadNotecardAssetEvent.Task)
                throw new CommandException(Error.UnableToUploadItemData);

            // Mark the node for update in the inventory.
            var node = _corrade.Inventory.Store.GetNodeFor(inventoryItem.ParentUUID);
            if (node is not null)
                node.NeedsUpdate = true;

            // Results are yielded as alternating keys and values: "item", then the item UUID, then
            // "asset", then the asset UUID.
            yield return "item";
            yield return (string)inventoryItem.UUID;
            yield return "asset";
            yield return (string)inventoryItem.AssetUUID;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is taken as the current configuration, so later reads see the instance
            // that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
