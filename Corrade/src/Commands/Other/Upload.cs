/*
 * Implements the "upload" command, which reads a name, optional description, permissions, asset
 * type and base64 data from the script input, then dispatches on the asset type to a per-type
 * helper that puts the asset on the grid and returns the resulting inventory and asset UUIDs.
 * Textures, sounds and animations go through Grid.Services.CreateItemFromAsset after a balance
 * check on Second Life. Wearables and landmarks upload the raw asset first and then create an
 * inventory item, while gestures, notecards and scripts create an inventory item when none was
 * given and then upload data into it. Every callback-based library request here is turned into an
 * awaitable result by a TaskCompletionSource raced against a Task.Delay that resolves it as false
 * on timeout or cancellation. After a successful upload the default folder for the type is flagged
 * for refresh and the two UUIDs are yielded as CSV values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Helpers.Imaging;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.Types;

namespace Corrade.Commands.Other;

public class Upload : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    /// <summary>
    /// Not readonly because Configuration_PropertyChanged replaces it with the sender whenever a
    /// configuration property changes.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private readonly Log _log;

    public Upload()
    {
    }

    public Upload(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler must be detached in Dispose, otherwise the configuration object keeps this
        // command alive through the event.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Guards the parameterless-constructor case, where no configuration was assigned and
        // nothing was subscribed.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "upload";

    /// <summary>
    /// Callers need the "inventory" permission to run this command.
    /// </summary>
    public override IEnumerable<string> Permissions => new []{"inventory"};

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // A name is mandatory; the description falls back to an empty string.
        if (!args.GetAs("name", out string name))
            throw new CommandException(Error.NoNameProvided);
        if (!args.GetAs("description", out string description))
            description = string.Empty;

        // The return value is ignored, so a missing or unparsable "permissions" argument leaves
        // the default value in place.
        args.GetAs("permissions", out OpenMetaverse.Permissions permissions);

        // The mask feeds the item-creation paths (wearable, landmark, gesture, notecard, script);
        // NoPermissions maps to Transfer only, anything else to its next-owner mask. Texture,
        // sound and animation receive the full permissions object instead.
        var permissionMask = permissions == OpenMetaverse.Permissions.NoPermissions
            ? PermissionMask.Transfer
            : permissions.NextOwnerMask;

        if (!args.GetAs("type", out AssetType assetType))
            throw new CommandException(Error.UnknownAssetType);

        if (!args.GetAs("data", out string Data))
            Data = string.Empty;
        byte[] assetData;
        // Malformed base64 becomes an InvalidAssetData error carrying the decoder's message rather
        // than an unhandled FormatException.
        try
        {
            assetData = Convert.FromBase64String(Data);
        }
        catch (Exception ex)
        {
            throw new CommandException(Error.InvalidAssetData, ex.Message);
        }

        // A UUID.Zero item means "no existing item"; the gesture, notecard and script helpers test
        // for that and create a fresh item.
        InventoryItem inventoryItem = new InventoryItem(UUID.Zero);

        // An existing item must resolve to an InventoryItem whose asset type matches the requested
        // type, so passing a notecard's item together with type LSLText fails with
        // InventoryItemNotFound.
        if (args.GetAs("item", out string item))
        {
            var inventoryBase =
                            await Grid.Inventory.GetInventoryBase(_corrade, item, millisecondsTimeout, _cancellationToken);
                        if (!(inventoryBase is InventoryItem) ||
                            !((InventoryItem)inventoryBase).AssetType.Equals(assetType))
                            throw new CommandException(Error.InventoryItemNotFound);

                        inventoryItem = (InventoryItem)inventoryBase;
        }

        UploadedItem uploadedItem;
        switch (assetType)
        {
            case AssetType.Animation:
                // On Second Life uploads cost money, so the balance is refreshed and compared with
                // the grid's upload cost before anything is sent.
                if (Grid.Helpers.IsSecondLife(_corrade))
                {
                    var balanceUpdated = await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken);
                    if (!balanceUpdated)
                        throw new CommandException(Error.UnableToObtainMoneyBalance);
                    if (_corrade.Self.Balance < _corrade.Network.UploadCost)
                        throw new CommandException(Error.InsufficientFunds);
                }

                var (succeeded, inventoryItemUUID, createdAssetUUID, error) = await Grid.Services.CreateItemFromAsset(_corrade,
                    assetData, assetType, permissions, name, description, millisecondsTimeout, _cancellationToken);
                if (!succeeded)
                    throw new CommandException(Error.UnableToCreateItem, error.Message);

                uploadedItem = new UploadedItem(inventoryItemUUID, createdAssetUUID);
                break;
            case AssetType.Texture:
                // Without a "format" argument the input is treated as JPEG2000; UploadTexture
                // converts other formats.
                if (!args.GetAs("format", out ImageFormat format))
                    format = ImageFormat.Jp2;
                uploadedItem = await UploadTexture(assetData, format, permissions, name, description, millisecondsTimeout);
                break;
            case AssetType.Sound:
            case AssetType.SoundWAV:
                uploadedItem = await UploadSound(assetData, assetType, permissions, name, description, millisecondsTimeout);
                break;
            case AssetType.Clothing:
            case AssetType.Bodypart:
                // Clothing and body parts need a wearable type, which travels with the inventory
                // item.
                if (!args.GetAs("wear", out WearableType wearableType))
                    throw new CommandException(Error.UnknownWearableType);
                uploadedItem = await UploadWearable(assetData, assetType, permissionMask,
                    name, description, wearableType, millisecondsTimeout);
                break;
            case AssetType.Landmark:
                uploadedItem = await UploadLandmark(assetData, assetType, permissionMask, name, description,
                    millisecondsTimeout);
                break;
            case AssetType.Gesture:
                uploadedItem = await UploadGesture(inventoryItem, assetData, assetType, permissions, permissionMask,
                    name, description, millisecondsTimeout);
                break;
            case AssetType.Notecard:
                uploadedItem = await UploadNotecard(inventoryItem, assetData, assetType, permissions, permissionMask,
                    name, description, millisecondsTimeout);
                break;
            case AssetType.LSLText:
                // Scripts compile as Mono unless "mono" is supplied and false.
                if (!args.GetAs("mono", out bool mono))
                    mono = true;
                uploadedItem = await UploadScript(inventoryItem, assetData, assetType, permissions, permissionMask,
                    name, description, mono, millisecondsTimeout);
                break;
            // Any asset type not listed above is rejected before anything is uploaded.
            default:
                throw new CommandException(Error.UnknownAssetType);
        }

        // Get the current default folder
        var folderUUID = _corrade.Inventory.FindFolderForType(assetType);
        // The same default-folder lookup that item creation uses; failure here logs and aborts
        // even though the upload itself already succeeded.
        if (folderUUID.Equals(UUID.Zero))
        {
            _log.Error(new LogMessage(Strings.Could_not_find_default_folder, assetType));
            throw new CommandException(Error.DefaultFolderNotFound);
        }

        var inventoryNode = _corrade.Inventory.Store.GetNodeFor(folderUUID);
        if (inventoryNode == null)
        {
            _log.Error(new LogMessage(Strings.Default_folder_not_in_inventory_store));
            throw new CommandException(Error.DefaultFolderNotFound);
        }

        // Flags the cached folder node so its contents are fetched again and the new item shows up
        // in the local inventory store.
        inventoryNode.NeedsUpdate = true;

        // Return the inventory and asset UUIDs.
        foreach (var data in (CSV)uploadedItem)
            yield return data;
    }

    /// <summary>
    /// Keeps the command pointed at the latest configuration instance that raised the change.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private async Task<UploadedItem> UploadScript(InventoryItem inventoryItem, byte[] assetData,
        AssetType assetType,
        OpenMetaverse.Permissions permissions, PermissionMask permissionMask, string name, string description, bool mono,
        int millisecondsTimeout)
    {
        // Without an existing item a new LSL item is created; UUID.Random() is passed as the
        // transaction id.
        if (inventoryItem == null || inventoryItem.UUID == UUID.Zero)
            inventoryItem = await CreateItem(UUID.Random(), assetType, OpenMetaverse.Types.InventoryType.LSL,
                permissionMask, name, description, millisecondsTimeout);

        // Completed either by the upload callback with its "completed" flag or by the timeout
        // continuation with false; TrySetResult lets the first one win and turns the later one
        // into a no-op.
        var RequestUpdateCompletionSource = new TaskCompletionSource<bool>();

        UploadedItem uploadedItem = null;
        var scriptCompiled = false;

        _corrade.Inventory.RequestUpdateScriptAgentInventory(assetData, inventoryItem.UUID, mono,
            (completed, status, compiled, messages, itemUUID, AssetUUID) =>
            {
                // Captured inside the callback; read only after the await, so the values are those
                // the server reported.
                scriptCompiled = compiled;
                uploadedItem = new UploadedItem(itemUUID, AssetUUID);
                RequestUpdateCompletionSource.TrySetResult(completed);
            });

        // The continuation runs whether the delay finishes or the token cancels it, since
        // ContinueWith is given no continuation options and CancellationToken.None; either way the
        // source is resolved as false.
        Task.Delay(millisecondsTimeout
            ,
            _cancellationToken).ContinueWith(t => RequestUpdateCompletionSource.TrySetResult(false),
            CancellationToken.None);
        var succeeded = await RequestUpdateCompletionSource.Task;

        // A false result covers both a timeout or cancellation and a callback that reported the
        // request as not completed.
        if (!succeeded)
            throw new CommandException(Error.TimeoutUploadingItem);

        // The upload can complete while compilation fails, so the compiled flag is checked
        // separately.
        if (!scriptCompiled)
        {
            throw new CommandException(Error.ScriptCompilationFailed);
        }

        // Reaching this point means the callback set true, so uploadedItem is assigned; the data
        // is cached under the asset UUID the server returned.
        _corrade.Assets.Cache.SaveAssetToCache(uploadedItem.AssetUUID, assetData);

        return uploadedItem;
    }

    private async Task<UploadedItem> UploadNotecard(InventoryItem inventoryItem, byte[] assetData,
        AssetType assetType,
        OpenMetaverse.Permissions permissions, PermissionMask permissionMask, string name, string description,
        int millisecondsTimeout)
    {
        // For a new notecard the item is created first and then filled, with the callback writing
        // the server's item and asset UUIDs back into inventoryItem so later steps target those
        // ids.
        if (inventoryItem == null || inventoryItem.UUID == UUID.Zero)
        {
            inventoryItem = await CreateItem(UUID.Random(), assetType, OpenMetaverse.Types.InventoryType.Notecard,
                permissionMask, name, description, millisecondsTimeout);
            var tempNotecard = new AssetNotecard { BodyText = "\n" };
            tempNotecard.Encode();

            var uploadNotecardAssetCompletionSource = new TaskCompletionSource<bool>();

            _corrade.Inventory.RequestUploadNotecardAsset(assetData, inventoryItem.UUID,
                (completed, status, itemUUID, assetUUID) =>
                {
                    inventoryItem.UUID = itemUUID;
                    inventoryItem.AssetUUID = assetUUID;
                    uploadNotecardAssetCompletionSource.TrySetResult(completed);
                });
            Task.Delay(millisecondsTimeout
                ,
                _cancellationToken).ContinueWith(t => uploadNotecardAssetCompletionSource.TrySetResult(false),
                CancellationToken.None);
            var success = await uploadNotecardAssetCompletionSource.Task;

            if (!success)
                throw new CommandException(Error.TimeoutUploadingItem);
        }

        // Uploads the notecard data into the item, whether it was passed in or created above, and
        // builds the result from the UUIDs in the callback.
        var RequestUpdateCompletionSource = new TaskCompletionSource<bool>();

        UploadedItem uploadedItem = null;
        _corrade.Inventory.RequestUploadNotecardAsset(assetData, inventoryItem.UUID,
            (completed, status, itemUUID, assetUUID) =>
            {
                uploadedItem = new UploadedItem(itemUUID, assetUUID);
                RequestUpdateCompletionSource.TrySetResult(completed);
            });

        Task.Delay(millisecondsTimeout
            ,
            _cancellationToken).ContinueWith(t => RequestUpdateCompletionSource.TrySetResult(false),
            CancellationToken.None);
        var succeeded = await RequestUpdateCompletionSource.Task;

        if (!succeeded)
            throw new CommandException(Error.TimeoutUploadingItem);

        _corrade.Assets.Cache.SaveAssetToCache(uploadedItem.AssetUUID, assetData);

        return uploadedItem;
    }

    private async Task<UploadedItem> UploadGesture(InventoryItem inventoryItem, byte[] assetData,
        AssetType assetType,
        OpenMetaverse.Permissions permissions, PermissionMask permissionMask, string name, string description,
        int millisecondsTimeout)
    {
        // The item is created before the balance check, so on Second Life an empty gesture item
        // can remain when funds are short.
        if (inventoryItem == null || inventoryItem.UUID == UUID.Zero)
            inventoryItem = await CreateItem(UUID.Random(), assetType, OpenMetaverse.Types.InventoryType.Gesture,
                permissionMask, name, description, millisecondsTimeout);

        if (Grid.Helpers.IsSecondLife(_corrade))
        {
            var balanceUpdated = await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken);
            if (!balanceUpdated)
                throw new CommandException(Error.UnableToObtainMoneyBalance);
            if (_corrade.Self.Balance < _corrade.Network.UploadCost)
                throw new CommandException(Error.InsufficientFunds);
        }

        // The whole callback result is carried as a tuple so the ids can be read after the await
        // without captured variables.
        var RequestUpdateCompletionSource =
            new TaskCompletionSource<(bool, string, UUID, UUID)>();

        _corrade.Inventory.RequestUploadGestureAsset(assetData, inventoryItem.UUID,
            delegate (bool success, string status, UUID id, UUID assetID)
            {
                RequestUpdateCompletionSource.TrySetResult((success, status, id, assetID));
            });

        // On timeout or cancellation the tuple (false, empty, Zero, Zero) is set, which becomes
        // UnableToCreateItem rather than a timeout error.
        Task.Delay(millisecondsTimeout
            ,
            _cancellationToken).ContinueWith(t => RequestUpdateCompletionSource.TrySetResult((false, string.Empty, UUID.Zero, UUID.Zero)),
            CancellationToken.None);
        var result = await RequestUpdateCompletionSource.Task;
        if (!result.Item1)
            throw new CommandException(Error.UnableToCreateItem);

        // Item3 is the inventory item id and Item4 the asset id, in the order the callback
        // delivers them.
        return new UploadedItem(result.Item3, result.Item4);
    }

    private async Task<UploadedItem> UploadLandmark(byte[] assetData, AssetType assetType,
        PermissionMask permissionMask,
        string name, string description, int millisecondsTimeout)
    {
        // RequestUpload returns the new asset's id; UUID.Zero is taken as a failed upload.
        var itemAssetUUID = _corrade.Assets.RequestUpload(assetType, assetData, false);
        if (itemAssetUUID == UUID.Zero)
            throw new CommandException(Error.AssetUploadFailed);

        // The uploaded asset id is passed in the transaction-id position of CreateItem.
        var item = await CreateItem(itemAssetUUID, assetType, OpenMetaverse.Types.InventoryType.Landmark,
            permissionMask, name, description, millisecondsTimeout);

        return new UploadedItem(item.UUID, item.AssetUUID);
    }

    private async Task<UploadedItem> UploadWearable(byte[] assetData, AssetType assetType,
        PermissionMask permissionMask,
        string name, string description, WearableType type, int millisecondsTimeout)
    {
        // Same raw-upload step as landmarks, followed by the wearable-specific item creation
        // overload.
        var itemAssetUUID = _corrade.Assets.RequestUpload(assetType, assetData, false);
        if (itemAssetUUID == UUID.Zero)
            throw new CommandException(Error.AssetUploadFailed);

        return await CreateItem(itemAssetUUID, assetType, type, OpenMetaverse.Types.InventoryType.Wearable,
            permissionMask,
            name, description, millisecondsTimeout);
    }

    /// <summary>
    /// Creates an inventory item in the default folder for the asset type and returns the library's
    /// item object; used by script, notecard, gesture and landmark uploads.
    /// </summary>
    private async Task<InventoryItem> CreateItem(UUID transactionUUID, AssetType assetType,
        OpenMetaverse.Types.InventoryType inventoryType,
        PermissionMask permissionMask, string name, string description, int millisecondsTimeout)
    {
        var folderUUID = _corrade.Inventory.FindFolderForType(assetType);
        if (folderUUID.Equals(UUID.Zero))
        {
            _log.Error(new LogMessage(Strings.Could_not_find_default_folder, assetType));
            throw new CommandException(Error.DefaultFolderNotFound);
        }

        var RequestCreateCompletionSource = new TaskCompletionSource<bool>();

        InventoryItem item = null;
        _corrade.Inventory.RequestCreateItem(folderUUID, name, description, assetType, transactionUUID, inventoryType,
            permissionMask,
            (completed, createdItem) =>
            {
                // The created item is stored before the source is resolved so it is visible once
                // the await resumes.
                item = createdItem;
                RequestCreateCompletionSource.TrySetResult(completed);
            });

        Task.Delay(millisecondsTimeout
            ,
            _cancellationToken).ContinueWith(t => RequestCreateCompletionSource.TrySetResult(false),
            CancellationToken.None);
        var succeeded = await RequestCreateCompletionSource.Task;

        // A timeout, cancellation or a callback reporting "not completed" all end as
        // TimeoutUploadingItem.
        if (!succeeded)
            throw new CommandException(Error.TimeoutUploadingItem);

        return item;
    }

    /// <summary>
    /// Overload for clothing and body parts that also passes a wearable type and returns the UUID
    /// pair directly.
    /// </summary>
    private async Task<UploadedItem> CreateItem(UUID transactionUUID, AssetType assetType, WearableType wearableType,
        OpenMetaverse.Types.InventoryType inventoryType,
        PermissionMask permissionMask, string name, string description, int millisecondsTimeout)
    {
        var folderUUID = _corrade.Inventory.FindFolderForType(assetType);
        if (folderUUID.Equals(UUID.Zero))
        {
            _log.Error(new LogMessage(Strings.Could_not_find_default_folder, assetType));
            throw new CommandException(Error.DefaultFolderNotFound);
        }

        var createItemCompletionSource = new TaskCompletionSource<bool>();
        UploadedItem uploadedItem = null;
        _corrade.Inventory.RequestCreateItem(folderUUID, name, description, assetType, transactionUUID, inventoryType,
            wearableType,
            permissionMask,
            (completed, createdItem) =>
            {
                // The pair is built from the created item inside the callback, before the await
                // resumes.
                uploadedItem = new UploadedItem(createdItem.UUID, createdItem.AssetUUID);
                createItemCompletionSource.TrySetResult(completed);
            });

        Task.Delay(millisecondsTimeout
            ,
            _cancellationToken).ContinueWith(t => createItemCompletionSource.TrySetResult(false),
            CancellationToken.None);
        var succeeded = await createItemCompletionSource.Task;

        if (!succeeded)
            throw new CommandException(Error.TimeoutUploadingItem);

        return uploadedItem;
    }

    private async Task<UploadedItem> UploadSound(byte[] assetData, AssetType assetType,
        OpenMetaverse.Permissions permissions,
        string name, string description, int millisecondsTimeout)
    {
        // The raw asset is uploaded first; UUID.Zero aborts before any balance query.
        var assetUUID = _corrade.Assets.RequestUpload(assetType, assetData, false);
        if (assetUUID == UUID.Zero)
            throw new CommandException(Error.AssetUploadFailed);

        if (Grid.Helpers.IsSecondLife(_corrade))
        {
            var balanceUpdated = await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken);
            if (!balanceUpdated)
                throw new CommandException(Error.UnableToObtainMoneyBalance);
            if (_corrade.Self.Balance < _corrade.Network.UploadCost)
                throw new CommandException(Error.InsufficientFunds);
        }

        // Item creation sends the same data again through the shared grid service, which returns
        // the inventory and asset ids or an error.
        var (succeeded, inventoryItemUUID, createdAssetUUID, error) = await Grid.Services.CreateItemFromAsset(_corrade,
            assetData, assetType, permissions, name, description, millisecondsTimeout, _cancellationToken);
        if (!succeeded)
            throw new CommandException(Error.UnableToCreateItem, error.Message);

        return new UploadedItem(inventoryItemUUID, createdAssetUUID);
    }

    private async Task<UploadedItem> UploadTexture(byte[] assetData, ImageFormat format,
        OpenMetaverse.Permissions permissions, string name,
        string description, int millisecondsTimeout)
    {
        // Converts the input from the given format to JPEG2000; a null result means the conversion
        // failed and nothing is uploaded.
        assetData = Converters.ImageToJpeg2000(assetData, format, _log);
        if (assetData == null)
            throw new CommandException(Error.UnableToConvertToRequestedFormat);

        if (Grid.Helpers.IsSecondLife(_corrade))
        {
            var balanceUpdated = await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken);
            if (!balanceUpdated)
                throw new CommandException(Error.UnableToObtainMoneyBalance);
            if (_corrade.Self.Balance < _corrade.Network.UploadCost)
                throw new CommandException(Error.InsufficientFunds);
        }

        var (succeeded, inventoryItemUUID, createdAssetUUID, error) = await Grid.Services.CreateItemFromAsset(_corrade,
            assetData, AssetType.Texture, permissions, name, description, millisecondsTimeout, _cancellationToken);
        if (!succeeded)
        {
            // The error object can be null here, so its message is attached only when present.
            if (error != null)
                throw new CommandException(Error.UnableToCreateItem, error.Message);
            throw new CommandException(Error.UnableToCreateItem);
        }

        return new UploadedItem(inventoryItemUUID, createdAssetUUID);
    }

    /// <summary>
    /// Pairs an inventory item UUID with its asset UUID and converts to and from the CSV form used
    /// as the command's output.
    /// </summary>
    private class UploadedItem
    {
        public UploadedItem(UUID inventoryUUID, UUID assetUUID)
        {
            InventoryUUID = inventoryUUID;
            AssetUUID = assetUUID;
        }

        public UUID InventoryUUID { get; }
        public UUID AssetUUID { get; }

        public static explicit operator CSV(UploadedItem item)
        {
            // Order is fixed: inventory UUID first, then asset UUID, matching what ExecuteCommand
            // yields.
            return new CSV(new[] { (string)item.InventoryUUID, (string)item.AssetUUID });
        }

        public static explicit operator UploadedItem(CSV csv)
        {
            // The inverse of the CSV conversion: the first value becomes the inventory UUID and
            // the last the asset UUID, so extra middle values are ignored.
            return new UploadedItem((UUID)csv.First(), (UUID)csv.Last());
        }
    }
}
