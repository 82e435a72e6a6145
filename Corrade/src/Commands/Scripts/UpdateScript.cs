/*
 * Implements the "updatescript" command, which replaces the source of an LSL script either in the
 * agent's own inventory or inside a primitive's task inventory, and can create the script first.
 * ExecuteCommand first resolves or creates the target item according to "type", then builds a
 * script asset from a file, raw text or base64 asset data according to "entity", and encodes it.
 * For tasks, a newly created script is copied into the primitive and its agent-inventory original
 * deleted before the update is sent. Every grid request uses a TaskCompletionSource that either
 * the grid callback or a timeout continuation completes, whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Assets;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using Assets = OpenMetaverse.Assets;

namespace Corrade.Commands.Scripts;

public partial class UpdateScript : Command
{
    /// <summary>
    /// Client whose inventory, grid lookups and AIS connection every request here goes through.
    /// </summary>
    private readonly Corrade _corrade;

    /// <summary>
    /// Token passed to file reads, primitive searches and the timeout delays, so cancelling it ends
    /// waits early.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// Used only to log a missing default scripts folder before the command fails.
    /// </summary>
    private readonly global::Corrade.Logging.Log _log;
    /// <summary>
    /// Not readonly because the change handler swaps in whichever configuration object raised the
    /// event.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public UpdateScript()
    {
    }

    public UpdateScript(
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
        // Paired with the unsubscription in Dispose, so the configuration does not keep a disposed
        // command alive through its event list.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Lowercasing the type name yields "updatescript", the command name callers must send.
    /// </summary>
    public override string Name => nameof(Scripts.UpdateScript).ToLowerInvariant();

    public override IEnumerable<string> Permissions => ["inventory"];

    /// <summary>
    /// Streams the result as alternating key and value strings: item, asset, an optional message,
    /// and compiled.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // Get the specific type of update,
        string type;
        // Only "task" and "agent" are accepted; any other value, including a missing one, is
        // rejected by the switch below.
        args.GetAs(nameof(type), out type);
        // whether we use Mono or C# Unified Runtime for the script,
        bool mono;
        if (!args.GetAs(nameof(mono), out mono))
        {
            mono = true;
        }

        // whether we set it to running,
        bool run;
        if (!args.GetAs(nameof(run), out run))
        {
            run = true;
        }

        // and whether we create it if it doesn't exist,
        bool create;
        args.GetAs(nameof(create), out create);
        ScriptUpdate scriptUpdate;
        // Both branches return an update whose InventoryItem supplies the AssetUUID that the new
        // script asset is bound to, so the item must be settled before the source is built.
        switch (type)
        {
            case "task":
                scriptUpdate = await CreateTaskScriptUpdate(group, args, create, millisecondsTimeout);
                break;
            case "agent":
                scriptUpdate = await CreateInventoryScriptUpdate(group, args, create, millisecondsTimeout);
                break;
            default:
                throw new CommandException(Error.UnknownUpdateType);
        }

        // Get the specific entity used to update the script,
        string entity;
        args.GetAs(nameof(entity), out entity);
        // whether the script is temporary, meaning whether to download it once for uploading.
        bool temporary;
        args.GetAs(nameof(temporary), out temporary);
        Assets.AssetTypes.AssetScriptText script;
        // "file" needs the "system" group permission, "text" defaults to a lone newline, and
        // "asset" requires base64 data that decodes as a script asset.
        switch (entity)
        {
            case "file":
                script = await ScriptAssetFromFile(group, args, scriptUpdate.InventoryItem, temporary,
                    _cancellationToken);
                break;
            case "text":
                script = ScriptAssetFromText(args, scriptUpdate.InventoryItem, temporary);
                break;
            case "asset":
                script = ScriptAssetFromAsset(args, scriptUpdate.InventoryItem, temporary);
                break;
            default:
                throw new CommandException(Error.UnknownEntity);
        }

        // Encode the script asset.
        script.Encode();

        CompiledScriptUpdate compiledScriptUpdate;
        switch (type)
        {
            // CreateTaskScriptUpdate always returns a TaskScriptUpdate, so this cast yields a
            // usable value on this branch.
            case "task":
                var taskScriptUpdate = scriptUpdate as TaskScriptUpdate;
                // Create is set only when no script was found in the primitive and a new one was
                // made in agent inventory, so only then must it be moved into the task first;
                // TransferScriptToTask also swaps InventoryItem for the primitive's copy.
                if (taskScriptUpdate is { Create: true })
                {
                    await TransferScriptToTask(taskScriptUpdate, millisecondsTimeout, _cancellationToken);
                }

                compiledScriptUpdate =
                    await UpdateTaskScript(args, script, taskScriptUpdate, mono, run, millisecondsTimeout);
                break;
            case "agent":
                // If an inventory item was created, then upload it to the agent's inventory.
                compiledScriptUpdate =
                    await UpdateAgentScript(script, scriptUpdate, mono, millisecondsTimeout);
                break;
            default:
                throw new CommandException(Error.UnknownUpdateType);
        }

        #region Output

        yield return "item";
        yield return compiledScriptUpdate.InventoryItem.UUID.ToString();

        yield return "asset";
        yield return compiledScriptUpdate.InventoryItem.AssetUUID.ToString();

        // Each message is URL-encoded before joining into CSV and the whole list is encoded again,
        // so commas or separators inside a compiler message cannot split the value.
        if (compiledScriptUpdate.Messages is not null)
        {
            yield return "message";
            yield return
                System.Net.WebUtility.UrlEncode(new CSV(compiledScriptUpdate.Messages.Select(System.Net.WebUtility
                    .UrlEncode)));
        }

        yield return "compiled";
        yield return compiledScriptUpdate.Compiled.ToString();

        #endregion Output
    }

    /// <summary>
    /// The sender is taken as the new configuration object, so later reads of _configuration see
    /// the one that raised the change.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    /// <summary>
    /// Creates an empty LSL item named after target in the default scripts folder and returns it
    /// once the grid confirms, or throws on failure or timeout.
    /// </summary>
    public async Task<InventoryItem> CreateScript(ScriptInput args, string target, int millisecondsTimeout)
    {
        // whether the script is no_mod, no_copy, or no_transfer.
        args.GetAs("permissions", out OpenMetaverse.Permissions permissions);
        // Find the scripts folder.
        var folder = _corrade.Inventory.FindFolderForType(AssetType.LSLText);

        // A zero folder means no folder for LSL text exists, so creation cannot proceed.
        if (folder.Equals(UUID.Zero))
        {
            _log.Error(new LogMessage(Strings.Could_not_find_default_folder, AssetType.LSLText));
            throw new CommandException(Error.DefaultFolderNotFound);
        }

        string description;
        // The length cap applies only on Second Life: a 127-character description passes while 128
        // characters is rejected.
        if (args.GetAs(nameof(description), out description) && Grid.Helpers.IsSecondLife(_corrade) &&
            !(description.Length <= 127))
        {
            throw new CommandException(Error.DescriptionTooLarge);
        }

        // TCS is used to shortcut the completion of the function when we get the callback.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        InventoryItem newItem = null;
        // Generate an item for the script.
        _corrade.Inventory.RequestCreateItem(folder, target, description, AssetType.LSLText, UUID.Random(),
            InventoryType.LSL,
            permissions == OpenMetaverse.Permissions.NoPermissions
                ? PermissionMask.Transfer
                : permissions.NextOwnerMask,
            (completed, createdItem) =>
            {
                // Captured before completing the source so the awaiting code reads the created
                // item once the await resumes.
                newItem = createdItem;
                taskCompletionSource.TrySetResult(completed);
            });

        // Runs on normal expiry and on cancellation alike, so a cancelled command also completes
        // as a failure rather than hanging; TrySetResult lets a late callback or late timer be
        // ignored.
        Task.Delay(millisecondsTimeout, _cancellationToken)
            .ContinueWith(task => taskCompletionSource.TrySetResult(false), CancellationToken.None);
        var result = await taskCompletionSource.Task;

        if (!result)
        {
            throw new CommandException(Error.UnableToCreateItem);
        }

        return newItem;
    }

    /// <summary>
    /// Uploads the encoded asset over the agent-inventory script update request and gathers the
    /// compile outcome from its callback.
    /// </summary>
    private async Task<CompiledScriptUpdate> UpdateAgentScript(
        Assets.Asset script,
        ScriptUpdate scriptUpdate, bool mono,
        int millisecondsTimeout
    )
    {
        // TCS is used to shortcut the completion of the function when we get the callback.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        var compileMessages = new List<string>();
        var scriptCompiled = false;

        // Perform the actual update request.
        _corrade.Inventory.RequestUpdateScriptAgentInventory(script.AssetData, scriptUpdate.InventoryItem.UUID, mono,
            (completed, status, compiled, messages, itemId, assetId) =>
            {
                // The grid may return new item and asset identifiers, so the item is updated in
                // place and the output reports the stored values.
                scriptUpdate.InventoryItem.UUID = itemId;
                scriptUpdate.InventoryItem.AssetUUID = assetId;
                compileMessages = messages;
                scriptCompiled = compiled;
                taskCompletionSource.TrySetResult(completed);
            });

        // Same race as in CreateScript: a timeout or cancellation yields false and becomes an
        // upload error.
        Task.Delay(millisecondsTimeout, _cancellationToken)
            .ContinueWith(task => taskCompletionSource.TrySetResult(false), CancellationToken.None);
        var result = await taskCompletionSource.Task;

        if (!result)
        {
            throw new CommandException(Error.UnableToUploadItem);
        }

        return new CompiledScriptUpdate
        {
            InventoryItem = scriptUpdate.InventoryItem,
            Messages = compileMessages,
            Compiled = scriptCompiled
        };
    }

    /// <summary>
    /// Only the decoded Source of the supplied asset is kept; it is placed in a fresh asset bound
    /// to the target item's AssetUUID, so the caller's asset identifier is not reused.
    /// </summary>
    private static Assets.AssetTypes.AssetScriptText ScriptAssetFromAsset(ScriptInput args,
        InventoryItem inventoryItem, bool temporary)
    {
        // Next, get the script data.
        CSV asset;
        // A missing "data" argument falls back to an empty CSV, which must then survive conversion
        // and the emptiness check below.
        if (!args.GetAs("data", out asset))
        {
            asset = new CSV();
        }

        // Convert the data to a byte array.
        byte[] data;
        try
        {
            // Any base64 conversion failure is reported as invalid data rather than surfacing the
            // format exception.
            data = Convert.FromBase64String((string)asset);
        }
        catch (Exception)
        {
            throw new CommandException(Error.InvalidAssetData);
        }

        // Check whether we received asset data.
        if (data is null || data.Length.Equals(0))
        {
            throw new CommandException(Error.EmptyAssetData);
        }

        var assetScriptText = new Assets.AssetTypes.AssetScriptText
        {
            AssetData = data
        };

        // Check whether we could decode the asset data.
        if (!assetScriptText.Decode())
        {
            throw new CommandException(Error.InvalidAssetData);
        }

        // Now create the temporary script.
        var script = new Assets.AssetTypes.AssetScriptText(inventoryItem.AssetUUID, null)
        {
            Source = assetScriptText.Source,
            Temporary = temporary
        };
        return script;
    }

    private static Assets.AssetTypes.AssetScriptText ScriptAssetFromText(ScriptInput args,
        InventoryItem inventoryItem, bool temporary)
    {
        // Next, get the script data.
        string data;
        if (!args.GetAs(nameof(data), out data))
        {
            // A single newline stands in for absent text, so the script is uploaded with blank
            // source.
            data = "\n";
        }

        // Now create the temporary script.
        var script = new Assets.AssetTypes.AssetScriptText(inventoryItem.AssetUUID, null)
        {
            Source = data,
            Temporary = temporary
        };
        return script;
    }

    private static async Task<Assets.AssetTypes.AssetScriptText> ScriptAssetFromFile(
        CorradeConfiguration.Group group, ScriptInput args,
        InventoryItem inventoryItem,
        bool temporary, CancellationToken cancellationToken)
    {
        // Reading a path from the host file system requires the "system" group permission in
        // addition to the command's own.
        if (!group.Permissions.Contains("system"))
        {
            throw new CommandException(Error.NoCorradePermissions);
        }

        string path;
        if (!args.GetAs(nameof(path), out path))
        {
            throw new CommandException(Error.NoPathProvided);
        }

        string data;
        try
        {
            // ReadWrite sharing lets a file that another process still holds open for writing be
            // read.
            await using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);
            using var memory = new System.IO.MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            memory.Position = 0;
            // The whole file is read into memory and decoded as UTF-8 before use as script source.
            data = System.Text.Encoding.UTF8.GetString(memory.ToArray());
        }
        catch (Exception ex)
        {
            // Any I/O or access error becomes a read failure that carries the original message.
            throw new CommandException(Error.UnableToReadFile, ex.Message);
        }

        // Now create the temporary script.
        var script = new Assets.AssetTypes.AssetScriptText(inventoryItem.AssetUUID, null)
        {
            Source = data,
            Temporary = temporary
        };
        return script;
    }

    private async Task<ScriptUpdate> CreateInventoryScriptUpdate(CorradeConfiguration.Group group, ScriptInput args,
        bool create,
        int millisecondsTimeout)
    {
        // Agent updates need the group's "inventory" permission.
        if (!group.Permissions.Contains("inventory"))
        {
            throw new CommandException(Error.NoCorradePermissions);
        }

        InventoryItem wantedScript;
        bool _;
        // Falls through to creation when the item cannot be resolved or resolves to a non-script,
        // so an existing notecard of that name is never overwritten.
        if (!args.GetAs(_corrade, "item", millisecondsTimeout, out wantedScript, out _) ||
            !wantedScript.AssetType.Equals(AssetType.LSLText))
        {
            if (!create)
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // Next, get the script target.
            string target;
            if (!args.GetAs(nameof(target), out target))
            {
                throw new CommandException(Error.NoTargetSpecified);
            }

            // A created script is named by "target", not by the "item" that failed to resolve.
            wantedScript = await CreateScript(args, target, millisecondsTimeout);
        }

        return new ScriptUpdate
        {
            InventoryItem = wantedScript,
        };
    }

    /// <summary>
    /// Copies a newly created agent script into the primitive, waits until it appears there, then
    /// deletes the agent-inventory original.
    /// </summary>
    private async Task<InventoryItem> TransferScriptToTask(TaskScriptUpdate scriptUpdate, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var taskCompletionSource = new TaskCompletionSource<bool>();
        // Keeps the agent original because scriptUpdate.InventoryItem is replaced with the
        // primitive's copy during polling, and the deletion below must target the original.
        var script = scriptUpdate.InventoryItem;
        Task.Delay(TimeSpan.FromMilliseconds(millisecondsTimeout), cancellationToken).ContinueWith(
            task => taskCompletionSource.TrySetResult(false), CancellationToken.None);

        // Move the inventory script to the task.
        _corrade.Inventory.UpdateTaskInventory(scriptUpdate.Primitive.LocalID, script);

        // Polls the task inventory once a second, since the copy request gives no completion
        // callback; the first item whose name matches exactly becomes the update target.
        Task.Run(async () =>
        {
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                var inventory = _corrade.Inventory.GetTaskInventory(scriptUpdate.Primitive.ID,
                    scriptUpdate.Primitive.LocalID, millisecondsTimeout);
                if (inventory is null)
                {
                    throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
                }

                foreach (var wantedPrimScript in inventory.OfType<InventoryItem>()
                             .Where(wantedPrimScript =>
                                 string.Equals(wantedPrimScript.Name, scriptUpdate.InventoryItem.Name,
                                     StringComparison.Ordinal)))
                {
                    scriptUpdate.InventoryItem = wantedPrimScript;
                    taskCompletionSource.TrySetResult(true);
                    return;
                }
            } while (!cancellationToken.IsCancellationRequested && !taskCompletionSource.Task.IsCompleted);
        }, cancellationToken);

        // Wait until one callback has been received.
        var result = await taskCompletionSource.Task;
        if (!result)
        {
            throw new CommandException(Error.UnableToUploadItem);
        }

        // The AIS service is used when available, with the local inventory node removed only after
        // it reports success; otherwise the request goes through the regular inventory removal.
        switch (_corrade.AisClient.IsAvailable)
        {
            case true:
                await _corrade.AisClient.RemoveItem(script.UUID, (success, _) =>
                {
                    if (!success)
                    {
                        throw new CommandException(Error.CouldNotDeleteInventoryItem);
                    }

                    // Remove the local copy.
                    _corrade.Inventory.Store.RemoveNodeFor(script);
                });
                break;
            default:
                _corrade.Inventory.RemoveItem(script.UUID);
                break;
        }

        return scriptUpdate.InventoryItem;
    }

    /// <summary>
    /// Locates the primitive and the script inside it, creating the script in agent inventory when
    /// it is absent and creation is allowed.
    /// </summary>
    private async Task<ScriptUpdate> CreateTaskScriptUpdate(CorradeConfiguration.Group group, ScriptInput args,
        bool create,
        int millisecondsTimeout)
    {
        // Task updates need the group's "interact" permission.
        if (!group.Permissions.Contains("interact"))
        {
            throw new CommandException(Error.NoCorradePermissions);
        }

        // Next, get the script target.
        string target;
        UUID targetUUID;

        // Find a range specifier.
        float range;
        // If none is set, the default range is full.
        if (!args.GetAs(nameof(range), out range))
        {
            // Without a range, the search reaches as far as the camera's far distance.
            range = _corrade.Self.Movement.Camera.Far;
        }

        // Get the item to run.
        string item;
        if (!args.GetAs(nameof(item), out item))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        // Find the prim using the rules.
        var (success, primitive) =
            await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);

        if (!success)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // Get the script target.
        if (!args.GetAs(nameof(target), out target))
        {
            throw new CommandException(Error.NoTargetSpecified);
        }

        // Determine parsing the target from UUID or by script name.
        InventoryItem scriptUpdate;
        // A target that parses as a UUID matches on item UUID; anything else matches on exact,
        // case-sensitive name.
        switch (UUID.TryParse(target, out targetUUID))
        {
            case false:
                scriptUpdate = (from taskScript in
                        _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout)
                        ?? throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved)
                    where string.Equals(taskScript.Name, target, StringComparison.Ordinal)
                    select taskScript).FirstOrDefault() as InventoryItem;
                break;
            default:
                scriptUpdate = (from taskScript in
                        _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID,
                            millisecondsTimeout) ?? throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved)
                    where taskScript.UUID == targetUUID
                    select taskScript).FirstOrDefault() as InventoryItem;
                break;
        }

        var taskScriptUpdate = new TaskScriptUpdate();
        // If no task inventory script could be found, create one.
        if (scriptUpdate is null || !scriptUpdate.AssetType.Equals(AssetType.LSLText))
        {
            if (!create)
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // When the target was a UUID, the created script takes that UUID string as its name.
            scriptUpdate = await CreateScript(args, target, millisecondsTimeout);
            taskScriptUpdate.Create = true;
        }

        taskScriptUpdate.InventoryItem = scriptUpdate;
        taskScriptUpdate.Primitive = primitive;
        return taskScriptUpdate;
    }

    /// <summary>
    /// Adds the compile outcome: messages stay null if no update callback ran, and Compiled reports
    /// the grid's verdict.
    /// </summary>
    internal class CompiledScriptUpdate : ScriptUpdate
    {
        public List<string>? Messages { get; set; }
        public bool Compiled { get; set; }
    }

    /// <summary>
    /// Carries the inventory item that the script asset is bound to and uploaded against.
    /// </summary>
    internal class ScriptUpdate
    {
        public InventoryItem InventoryItem { get; set; }
    }

    /// <summary>
    /// Adds the primitive holding the script and whether the script was newly created and still
    /// needs moving into it.
    /// </summary>
    internal class TaskScriptUpdate : ScriptUpdate
    {
        public Primitive Primitive { get; set; }
        public bool Create { get; set; }
    }
}
