/*
 * Compiles LSL source by uploading it into a throwaway inventory script and reporting whether the
 * simulator accepted and compiled it. The command first creates an empty LSL item in the Trash
 * folder and waits for that to finish. It then reads the source from a local file or from the
 * command's data argument. Next it uploads the source into the item, choosing Mono or classic LSL,
 * and waits again. The item is deleted before the outcome is checked. Each wait ends on the
 * callback or when a timer of millisecondsTimeout fires, whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;
using ExceptionDispatchInfo = System.Runtime.ExceptionServices.ExceptionDispatchInfo;

namespace Corrade.Commands.Scripts
{
    public class CompileScript : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private readonly Log _log;

        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the instance that
        /// raised the change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public CompileScript()
        {
        }

        public CompileScript(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This handler is removed in Dispose, so the configuration stops holding a reference
            // to this command once it is disposed.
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

        public override string Name => "compilescript";

        public override IEnumerable<string> Permissions
        {
            // Callers need the inventory permission because the command creates and then deletes
            // an inventory item.
            get { yield return "inventory"; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // When GetAs does not produce a boolean, for example because the argument is absent,
            // the script is compiled for Mono.
            if (!args.GetAs("mono", out bool mono))
            {
                mono = true;
            }

            InventoryItem newScript = null;
            var createItemCompletionSource = new TaskCompletionSource<bool>();
            // The temporary item goes into Trash. Without that folder there is nowhere to create
            // it, so the command logs and stops.
            var folder = _corrade.Inventory.FindFolderForType(FolderType.Trash);
            if (folder == UUID.Zero)
            {
                _log.Error(new LogMessage(Properties.Strings.Could_not_find_default_folder));
                throw new CommandException(Error.DefaultFolderNotFound);
            }

            // Path.GetRandomFileName gives an 8.3 style name. Removing the dot leaves an 11
            // character random item name.
            _corrade.Inventory.RequestCreateItem(
                folder,
                Path.GetRandomFileName().Replace(".", string.Empty),
                string.Empty,
                AssetType.LSLText,
                UUID.Random(),
                InventoryType.LSL,
                PermissionMask.Transfer,
                delegate(bool completed, InventoryItem createdItem) {
                    newScript = createdItem;
                    createItemCompletionSource.TrySetResult(completed);
                });
            // This timer races the create callback; TrySetResult lets only the first result count.
            // Cancelling the token also ends the delay, and the continuation then runs and
            // resolves false.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(t => createItemCompletionSource.TrySetResult(false), CancellationToken.None);
            // False here means either the server reported failure or the timeout won the race.
            if (!await createItemCompletionSource.Task)
            {
                throw new CommandException(Error.UnableToCreateItem);
            }

            var scriptMessages = new List<string>();
            var scriptCompiled = false;
            byte[] data;
            // What entity VFS or FS.
            args.GetAs("entity", out string entity);
            // Any entity value other than file or text, including none, is rejected as unknown.
            switch (entity)
            {
                case "file":
                    // Reading from the host file system is allowed only for groups that also hold
                    // the system permission.
                    if (
                        !group.Permissions.Contains("system"))
                    {
                        throw new CommandException(Error.NoCorradePermissions);
                    }

                    // The file name to use as the asset.
                    if (
                        !args.GetAs("path", out string path)
                    )
                    {
                        throw new CommandException(Error.NoPathProvided);
                    }

                    try
                    {
                        // FileShare.ReadWrite lets the file be read while another process has it
                        // open for writing.
                        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite);
                        using var reader = new StreamReader(stream);
                        // StreamReader decodes the file and the text is re-encoded as UTF-8, so
                        // the upload is UTF-8 whatever the source encoding was.
                        data = Encoding.UTF8.GetBytes(await reader.ReadToEndAsync());
                    }
                    catch (Exception ex)
                    {
                        throw new CommandException(Error.UnableToReadFile, ex.Message);
                    }

                    break;

                case "text":
                    if (
                        !args.GetAs("data", out data))
                    {
                        throw new CommandException(Error.NoDataProvided);
                    }

                    break;

                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            var itemUUID = UUID.Zero;
            var updateScriptCompletionSource = new TaskCompletionSource<bool>();
            // The callback records the item ID for cleanup, the compile flag, and any compiler
            // messages gathered for the error report.
            _corrade.Inventory.RequestUpdateScriptAgentInventory(data, newScript.UUID, mono,
                delegate(bool completed, string status, bool compiled, List<string> messages, UUID itemID,
                    UUID assetID)
                {
                    itemUUID = itemID;
                    scriptCompiled = compiled;
                    if (messages is not null && messages.Any())
                    {
                        scriptMessages.AddRange(messages);
                    }

                    updateScriptCompletionSource.TrySetResult(completed);
                });
            // This is the same timeout race as for item creation. A timed out upload leaves
            // itemUUID at UUID.Zero.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(t => updateScriptCompletionSource.TrySetResult(false), CancellationToken.None);
            var scriptUpdated = await updateScriptCompletionSource.Task;
            // Removal runs before the result checks, so the temporary script is also removed when
            // upload or compilation fails.
            if (_corrade.AisClient.IsAvailable)
            {
                // Remove the item from the inventory using the AIS API.
                await _corrade.AisClient.RemoveItem(itemUUID, delegate(bool success, UUID UUID)
                {
                    if (success)
                    {
                        // The local inventory store is pruned only after AIS confirms the
                        // deletion.
                        _corrade.Inventory.Store.RemoveNodeFor(itemUUID);
                    }
                });
            }
            else
            {
                // Otherwise remove the item from the inventory directly.
                _corrade.Inventory.RemoveItem(itemUUID);
            }

            if (!scriptUpdated)
            {
                throw new CommandException(Error.AssetUploadFailed);
            }

            if (!scriptCompiled)
            {
                // Compiler messages are joined as CSV and become the error detail.
                throw new CommandException(Error.ScriptCompilationFailed, (string) new CSV(scriptMessages));
            }

            // A successful compile yields no output.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
