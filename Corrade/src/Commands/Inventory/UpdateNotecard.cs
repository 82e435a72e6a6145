/*
 * Implements the "updatenotecard" command, which writes new content into a notecard that is either
 * an agent inventory item or an item inside a primitive's task inventory. ExecuteCommand first
 * resolves any attachments. It then finds or creates the target item according to "type", builds
 * the notecard body according to "entity" (file, text or base64 asset), encodes it, and sends it
 * through the upload path that matches the target. Each grid round trip pairs a reply callback
 * with a TaskCompletionSource that races a Task.Delay timeout, so a missing reply becomes a
 * failure instead of a hang. A task notecard created by this command is first made in agent
 * inventory, uploaded, copied into the primitive and then removed from agent inventory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using Corrade.Grid;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Assets;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using Permissions = OpenMetaverse.Permissions;

namespace Corrade.Commands.Inventory
{
    public class UpdateNotecard : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender on every
        /// change notification.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public UpdateNotecard()
        {
        }

        public UpdateNotecard(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription lets the publisher hold a reference to this command, so Dispose
            // removes it again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so unsubscribing is
            // guarded.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "updatenotecard";

        /// <summary>
        /// This is only the base requirement; the type and entity branches below also check
        /// "interact", "inventory" or "system" on the calling group.
        /// </summary>
        public override IEnumerable<string> Permissions => ["inventory"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Handle attachments.
            OrderedDictionary attachments = new OrderedDictionary();
            CSV csv;
            // Each key/value pair maps an attachment key to an inventory item lookup; the key is
            // kept in an OrderedDictionary so attachments are embedded in the order they were
            // given.
            if (args.GetAs("attachments", out csv))
            {
                foreach (KeyValuePair<string, string> attachment in csv.ToKeyValue())
                {
                    InventoryBase inventoryBase = await Grid.Inventory.GetInventoryBase(_corrade, attachment.Value,
                        millisecondsTimeout, _cancellationToken);
                    if (inventoryBase is null)
                    {
                        throw new CommandException(Error.InventoryItemNotFound);
                    }

                    if (inventoryBase is not InventoryItem item)
                    {
                        throw new CommandException(Error.UnknownInventoryType);
                    }

                    // HasFlag with a combined mask needs every bit, so all three of copy, modify
                    // and transfer must be granted to the next owner; a mask of only Copy|Modify
                    // is rejected.
                    if (!item.Permissions.NextOwnerMask.HasFlag(PermissionMask.Copy | PermissionMask.Modify |
                                                                 PermissionMask.Transfer))
                    {
                        throw new CommandException(Error.NoPermissionsForItem);
                    }

                    // OrderedDictionary.Add throws on a repeated key, so the same attachment key
                    // cannot appear twice.
                    attachments.Add(attachment.Key, item);
                }
            }

            // Get the update type.
            string type;
            args.GetAs("type", out type);
            bool create;
            args.GetAs("create", out create);
            // The target item is resolved here, before the body is built; with create set, a new
            // item with a one-line body already exists if building the body later throws.
            NotecardUpdate notecardUpdate = type switch
            {
                "task" =>
                    await CreateTaskNotecard(group, args, create, millisecondsTimeout),
                "agent" =>
                    await CreateInventoryNotecard(group, args, create, millisecondsTimeout),
                _ => throw new CommandException(Error.UnknownUpdateType)
            };

            // Handle entities.
            bool temporary;
            args.GetAs("temporary", out temporary);
            string entity;
            args.GetAs("entity", out entity);
            // Every branch returns an AssetNotecard whose body comes from the request and whose
            // attachments come from the dictionary built above.
            AssetNotecard notecard = entity switch
            {
                "file" => await NotecardAssetFromFile(group, args, attachments,
                    temporary, _cancellationToken),
                "text" => NotecardAssetFromText(args, attachments, temporary),
                "asset" => NotecardAssetFromAsset(args, attachments, temporary),
                _ => throw new CommandException(Error.UnknownEntity)
            };

            // Encode turns BodyText and attachments into AssetData, which the size check reads
            // back and every upload path sends, so it must run first.
            notecard.Encode();
            // The limit counts UTF-8 bytes, not characters, and only applies on Second Life; for
            // example 40,000 two-byte characters encode to 80,000 bytes and are rejected.
            if (Grid.Helpers.IsSecondLife(_corrade) && Encoding.UTF8.GetByteCount(notecard.BodyText) > 65536)
            {
                throw new CommandException(Error.NotecardMessageBodyTooLarge);
            }

            // A task notecard made by this call lives in agent inventory and goes through the
            // copy-into-primitive path, an existing task notecard is updated in place, and an
            // agent notecard is uploaded to its item.
            InventoryItem inventoryItem = type switch
            {
                "task" when notecardUpdate is TaskNotecardUpdate
                {
                    TaskCreated: true
                } taskNotecardUpdate => await CreateTaskNotecard(notecard, taskNotecardUpdate, millisecondsTimeout),
                "task" => await UpdateTaskNotecard(notecard,
                    notecardUpdate as TaskNotecardUpdate, millisecondsTimeout),
                "agent" => await UpdateAgentNotecard(notecard, notecardUpdate,
                    millisecondsTimeout),
                _ => throw new CommandException(Error.UnknownUpdateType)
            };

            // The reply is a flat key/value sequence: the item UUID and then the asset UUID, both
            // as the server last reported them.
            yield return "item";
            yield return inventoryItem.UUID.ToString();
            yield return "asset";
            yield return inventoryItem.AssetUUID.ToString();
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the newest configuration object so later reads see the replacement.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Makes a notecard item named after the target in the default notecard folder, then
        /// uploads a one-line body so the item has a notecard asset; the item's UUID and AssetUUID
        /// are updated from the upload reply before it is returned.
        /// </summary>
        public async Task<InventoryItem> CreateNotecard(ScriptInput args, string target, int millisecondsTimeout)
        {
            Permissions permissions;
            args.GetAs("permissions", out permissions);
            UUID folder = _corrade!.Inventory!.FindFolderForType (AssetType.Notecard);
            if (folder == UUID.Zero)
            {
                _log.Error(new LogMessage(Strings.Could_not_find_default_folder, AssetType.Notecard));
                throw new CommandException(Error.DefaultFolderNotFound);
            }

            string description;
            // The description is only checked when one was supplied, and the 127-character limit
            // only applies on Second Life.
            if (args.GetAs("description", out description) && Grid.Helpers.IsSecondLife(_corrade) &&
                description.Length > 127)
            {
                throw new CommandException(Error.DescriptionTooLarge);
            }

            // Create an item to hold the notecard.
            TaskCompletionSource<bool> itemCreatedCompletionSource = new TaskCompletionSource<bool>();
            InventoryItem replyItem = null;
            // When the requested permissions equal NoPermissions, the new item gets Transfer alone
            // as its next-owner mask; otherwise the requested next-owner mask is used.
            _corrade.Inventory.RequestCreateItem(folder, target, description, AssetType.Notecard,
                UUID.Random(), InventoryType.Notecard,
                (permissions == OpenMetaverse.Permissions.NoPermissions)
                    ? PermissionMask.Transfer
                    : permissions.NextOwnerMask,
                (success, createdItem) =>
                {
                    replyItem = createdItem;
                    itemCreatedCompletionSource.TrySetResult(success);
                });
            // Whichever of the reply or the delay finishes first sets the result and TrySetResult
            // ignores the later one; ContinueWith without options also runs when the token cancels
            // the delay, so cancellation reads as a failed creation.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => itemCreatedCompletionSource.TrySetResult(false), CancellationToken.None);
            bool itemCreated = await itemCreatedCompletionSource.Task;
            if (!itemCreated)
            {
                throw new CommandException(Error.UnableToCreateItem);
            }

            // Create a blank asset with a dummy body.
            AssetNotecard notecardAsset = new AssetNotecard
            {
                BodyText = "\n"
            };
            // The encoded placeholder supplies the AssetData that the upload below sends.
            notecardAsset.Encode();

            TaskCompletionSource<bool> assetUploadCompletionSource = new TaskCompletionSource<bool>();
            _corrade.Inventory.RequestUploadNotecardAsset(notecardAsset.AssetData,
                replyItem.UUID,
                (success, _, itemID, assetID) =>
                {
                    // The server may report different item and asset IDs, so both are written back
                    // to the item that is returned.
                    replyItem.UUID = itemID;
                    replyItem.AssetUUID = assetID;
                    assetUploadCompletionSource.TrySetResult(success);
                });
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => assetUploadCompletionSource.TrySetResult(false), CancellationToken.None);
            bool assetUploaded = await assetUploadCompletionSource.Task;
            if (!assetUploaded)
            {
                throw new CommandException(Error.AssetUploadFailed);
            }

            return replyItem;
        }

        /// <summary>
        /// Uploads the encoded asset to an existing agent inventory item and writes the reported
        /// IDs back onto that same item object, which is then returned.
        /// </summary>
        private async Task<InventoryItem> UpdateAgentNotecard(Asset notecard, NotecardUpdate notecardUpdate,
            int millisecondsTimeout)
        {
            // Do an inventory update to upload the new notecard asset.
            TaskCompletionSource<bool> itemUploadedCompletionSource = new TaskCompletionSource<bool>();
            _corrade.Inventory.RequestUploadNotecardAsset(notecard.AssetData,
                notecardUpdate.InventoryItem.UUID,
                (success, _, itemID, assetID) =>
                {
                    notecardUpdate.InventoryItem.UUID = itemID;
                    notecardUpdate.InventoryItem.AssetUUID = assetID;
                    itemUploadedCompletionSource.TrySetResult(success);
                });
            // Same timeout race as in CreateNotecard: no reply within the timeout, or
            // cancellation, makes the upload count as failed.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => itemUploadedCompletionSource.TrySetResult(false), CancellationToken.None);
            bool itemUploaded = await itemUploadedCompletionSource.Task;
            if (!itemUploaded)
            {
                throw new CommandException(Error.UnableToUploadItem);
            }

            return notecardUpdate.InventoryItem;
        }

        /// <summary>
        /// Handles a task notecard made by this call: the asset is uploaded to the agent inventory
        /// item first, and the filled item is then copied into the primitive.
        /// </summary>
        private async Task<InventoryItem> CreateTaskNotecard(Asset notecard, TaskNotecardUpdate notecardUpdate,
            int millisecondsTimeout)
        {
            TaskCompletionSource<bool> taskUploadCompletionSource = new TaskCompletionSource<bool>();
            // The agent inventory item is kept so it can be deleted once its copy is in the
            // primitive.
            InventoryItem notecardItem = notecardUpdate.InventoryItem;
            _corrade.Inventory.RequestUploadNotecardAsset(notecard.AssetData, notecardUpdate.InventoryItem.UUID,
                (success, _, itemID, assetID) =>
                {
                    notecardUpdate.InventoryItem.UUID = itemID;
                    notecardUpdate.InventoryItem.AssetUUID = assetID;
                    taskUploadCompletionSource.TrySetResult(success);
                });
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => taskUploadCompletionSource.TrySetResult(false), CancellationToken.None);
            bool taskUploaded = await taskUploadCompletionSource.Task;
            if (!taskUploaded)
            {
                throw new CommandException(Error.UnableToUploadItem);
            }

            // The primitive is addressed by its local ID, so the primitive found earlier must
            // still be in the simulator's scene.
            _corrade.Inventory.UpdateTaskInventory(notecardUpdate.Primitive.LocalID, notecardUpdate.InventoryItem);

            // With the inventory service available, the item is deleted through it and then
            // dropped from the local inventory store only if deletion succeeded; otherwise the
            // direct RemoveItem request is used.
            bool AISCleanup = _corrade.AisClient.IsAvailable;
            if (AISCleanup)
            {
                await _corrade.AisClient.RemoveItem(notecardItem.UUID, (success, _) =>
                {
                    if (!success)
                    {
                        throw new CommandException(Error.CouldNotDeleteInventoryItem);
                    }

                    _corrade.Inventory.Store.RemoveNodeFor(notecardItem);
                });
            }
            else
            {
                _corrade.Inventory.RemoveItem(notecardItem.UUID);
            }

            return notecardUpdate.InventoryItem;
        }

        /// <summary>
        /// Replaces the asset of an item that already exists in the primitive's task inventory,
        /// addressing the primitive by its global ID and the item by its UUID.
        /// </summary>
        private async Task<InventoryItem> UpdateTaskNotecard(Asset notecard, TaskNotecardUpdate notecardUpdate,
            int millisecondsTimeout)
        {
            // Update the notecard with the provided task.
            TaskCompletionSource<bool> taskUpdateCompletionSource = new TaskCompletionSource<bool>();
            _corrade.Inventory.RequestUpdateNotecardTask(notecard.AssetData, notecardUpdate.InventoryItem.UUID,
                notecardUpdate.Primitive.ID, (success, _, itemID, assetID) =>
                {
                    notecardUpdate.InventoryItem.UUID = itemID;
                    notecardUpdate.InventoryItem.AssetUUID = assetID;
                    taskUpdateCompletionSource.TrySetResult(success);
                });
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => taskUpdateCompletionSource.TrySetResult(false), CancellationToken.None);
            bool taskUploaded = await taskUpdateCompletionSource.Task;
            if (!taskUploaded)
            {
                throw new CommandException(Error.UnableToUploadItem);
            }

            return notecardUpdate.InventoryItem;
        }

        private static AssetNotecard NotecardAssetFromAsset(ScriptInput args, OrderedDictionary attachments,
            bool temporary)
        {
            // Without "data" an empty CSV is used, which then fails base64 decoding or the
            // empty-data check.
            CSV attachment;
            if (!args.GetAs("data", out attachment))
            {
                attachment = new CSV();
            }

            byte[] data;
            try
            {
                // Any decoding error, whatever its type, is reported as invalid asset data.
                data = Convert.FromBase64String((string) attachment);
            }
            catch (Exception)
            {
                throw new CommandException(Error.InvalidAssetData);
            }

            if (data is null || data.Length.Equals(0))
            {
                throw new CommandException(Error.EmptyAssetData);
            }

            AssetNotecard notecard = new AssetNotecard {AssetData = data};
            // The asset is decoded only to recover its body text; the notecard is rebuilt below
            // with this command's attachments.
            if (!notecard.Decode())
            {
                throw new CommandException(Error.InvalidAssetData);
            }

            AssetNotecard asset = Grid.Helpers.CreateNotecardWithAttachments(notecard.BodyText, attachments);
            asset.Temporary = temporary;
            return asset;
        }

        private static AssetNotecard NotecardAssetFromText(ScriptInput args, OrderedDictionary attachments,
            bool temporary)
        {
            string data;
            // Without "data" the body is a single newline, the same placeholder that
            // CreateNotecard uploads.
            if (!args.GetAs("data", out data))
            {
                data = "\n";
            }

            AssetNotecard asset = Grid.Helpers.CreateNotecardWithAttachments(data, attachments);
            asset.Temporary = temporary;
            return asset;
        }

        private static async Task<AssetNotecard> NotecardAssetFromFile(Group group, ScriptInput args,
            OrderedDictionary attachments, bool temporary, CancellationToken cancellationToken)
        {
            // Reading the local file system needs the group's "system" permission, on top of the
            // base "inventory" permission.
            if (!group.Permissions.Contains("system"))
            {
                throw new CommandException(Error.NoCorradePermissions);
            }

            string path;
            if (!args.GetAs("path", out path))
            {
                throw new CommandException(Error.NoPathProvided);
            }

            string data;
            try
            {
                // FileShare.ReadWrite allows reading a file that another process still has open
                // for writing; the whole file is buffered and decoded as UTF-8.
                await using FileStream fileStream =
                    new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using MemoryStream memoryStream = new MemoryStream();

                await fileStream.CopyToAsync(memoryStream, cancellationToken);
                memoryStream.Position = 0;
                data = Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                // Every read failure, such as a missing file, denied access or cancellation,
                // becomes UnableToReadFile with the exception message attached.
                throw new CommandException(Error.UnableToReadFile, ex.Message);
            }

            AssetNotecard asset = Grid.Helpers.CreateNotecardWithAttachments(data, attachments);
            asset.Temporary = temporary;
            return asset;
        }

        /// <summary>
        /// Resolves the agent inventory item to update; "target" is the name given to a new item if
        /// one has to be made.
        /// </summary>
        private async Task<NotecardUpdate> CreateInventoryNotecard(Group group, ScriptInput args,
            bool create, int millisecondsTimeout)
        {
            if (!group.Permissions.Contains("inventory"))
            {
                throw new CommandException(Error.NoCorradePermissions);
            }

            string target;
            if (!args.GetAs("target", out target))
            {
                throw new CommandException(Error.NoTargetSpecified);
            }

            InventoryItem inventoryItem;
            // A lookup failure and an item that is not a notecard are treated alike: both either
            // fail or, with create set, fall through to making a new item.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out inventoryItem, out bool _) ||
                inventoryItem.AssetType != AssetType.Notecard)
            {
                if (!create)
                {
                    throw new CommandException(Error.InventoryItemNotFound);
                }

                inventoryItem = await CreateNotecard(args, target, millisecondsTimeout);
            }

            return new NotecardUpdate
            {
                InventoryItem = inventoryItem
            };
        }

        /// <summary>
        /// Resolves the notecard inside a primitive: "item" selects the primitive within range, and
        /// "target" selects the task inventory entry by UUID or by name.
        /// </summary>
        private async Task<NotecardUpdate> CreateTaskNotecard(Group group, ScriptInput args, bool create,
            int millisecondsTimeout)
        {
            if (!group.Permissions.Contains("interact"))
            {
                throw new CommandException(Error.NoCorradePermissions);
            }

            float range;
            if (!args.GetAs("range", out range))
            {
                // Without an explicit range, the search radius is the agent camera's far distance.
                range = _corrade!.Self!.Movement!.Camera!.Far;
            }

            string entity;
            if (!args.GetAs("item", out entity))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            (bool found, Primitive primitive) = await Services.FindPrimitive(_corrade, entity, range,
                millisecondsTimeout, _cancellationToken);
            if (!found)
            {
                throw new CommandException(Error.PrimitiveNotFound);
            }

            string target;
            if (!args.GetAs("target", out target))
            {
                throw new CommandException(Error.NoTargetSpecified);
            }

            UUID targetUUID;
            // A target that parses as a UUID matches by item UUID; otherwise it must equal the
            // item name exactly, using ordinal case-sensitive comparison, so "Config" does not
            // match "config".
            InventoryItem inventoryItem =
                (!UUID.TryParse(target, out targetUUID)
                    ? (_corrade!.Inventory!.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                       throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskNotecard => string.Equals(taskNotecard.Name,
                        target, StringComparison.Ordinal))
                    : (_corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                       throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskNotecard => taskNotecard.UUID == targetUUID)) as InventoryItem;

            bool taskCreated = false;
            // A missing entry, a folder (null after the cast) or a non-notecard item all go to the
            // create path.
            if (inventoryItem?.AssetType != AssetType.Notecard)
            {
                if (!create)
                {
                    throw new CommandException(Error.InventoryItemNotFound);
                }

                inventoryItem = await CreateNotecard(args, target, millisecondsTimeout);
                // Marks that the new item lives in agent inventory, which makes ExecuteCommand
                // choose the path that copies it into the primitive.
                taskCreated = true;
            }

            return new TaskNotecardUpdate
            {
                InventoryItem = inventoryItem,
                Primitive = primitive,
                TaskCreated = taskCreated
            };
        }
    }
}
