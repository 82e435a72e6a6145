/*
 * Recompiles a script stored in an in-world object's inventory. The command finds the object
 * within a range, picks the script by name or UUID from the object's task inventory, downloads its
 * source and re-encodes it. UpdateTaskScript then compiles it, and the result is yielded as
 * alternating key and value strings. The configuration reference is swapped whenever the
 * configuration raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.Types;

namespace Corrade.Commands.Scripts
{
    public partial class RecompileScript : Command
    {
        readonly CancellationToken _cancellationToken;
        readonly Corrade _corrade;
        readonly Logging.Log _log;
        /// <summary>
        /// Not readonly, because Configuration_PropertyChanged replaces it.
        /// </summary>
        CorradeConfiguration.CorradeConfiguration _configuration;

        public RecompileScript()
        {
        }

        public RecompileScript(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler, so the configuration's event stops referencing this
            // command.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "recompilescript";

        public override IEnumerable<string> Permissions => new[] {"inventory", "interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Both mono and run default to true when GetAs fails, whether the key is absent or
            // does not parse.
            if (!args.GetAs("mono", out bool mono))
                mono = true;

            if (!args.GetAs("run", out bool run))
                run = true;

            // Adjust range.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            // If no item was passed, then exit.
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            // Find the primitive.
            var (success, primitive) = await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.PrimitiveNotFound);
            }

            if (!args.GetAs("target", out string target))
                throw new CommandException(Error.NoTargetSpecified);

            // A target that parses as a UUID is matched only against item UUIDs. Any other target
            // is matched by exact, case-sensitive name.
            var isUUID = UUID.TryParse(target, out UUID targetUUID);

            // A null task inventory throws, and the first match wins. Entries that are not
            // InventoryItem become null through the cast and are rejected below.
            var taskScript = (_corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ?? throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved)).FirstOrDefault(o => !isUUID ? string.Equals(o.Name, target, StringComparison.Ordinal) : o.UUID == targetUUID) as InventoryItem;

            // Only LSL text items can be recompiled; any other asset type reports the item as not
            // found.
            if (taskScript == null || taskScript.AssetType != AssetType.LSLText)
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // Fetches the script's source bytes from inside the primitive, by the item's UUID, on
            // behalf of this agent.
            byte[] scriptData = await Grid.Helpers.GetAssetData(_corrade, group, UUID.Zero, taskScript.UUID, primitive.ID, _corrade.Self.AgentID, AssetType.LSLText, millisecondsTimeout, _cancellationToken);

            // If no data was downloaded, exit with an error.
            if (scriptData == null || !scriptData.Any())
            {
                throw new CommandException(Error.FailedToDownloadAsset);
            }

            // Decodes the downloaded bytes as UTF-8 and encodes them back into asset form for
            // upload.
            AssetScriptText script = new AssetScriptText {Source = Encoding.UTF8.GetString(scriptData)};
            script.Encode();

            // Create set to false updates the existing task item in place rather than adding a new
            // one.
            var scriptUpdate = new TaskScriptUpdate {Create = false, InventoryItem = taskScript, Primitive = primitive};

            var compiledScriptUpdate = await UpdateTaskScript(args, script, scriptUpdate, mono, run, millisecondsTimeout);

            yield return "item";
            yield return compiledScriptUpdate.InventoryItem.UUID.ToString();
            yield return "asset";
            yield return compiledScriptUpdate.InventoryItem.AssetUUID.ToString();
            yield return "message";
            // When there are no compiler messages the "message" key is still emitted, with an
            // empty value after it.
            if (compiledScriptUpdate.Messages != null)
            {
                // Each message is URL-encoded before CSV joining, then the whole line is encoded
                // again. A message such as "a,b" becomes "a%2Cb", so its comma cannot split a
                // field.
                yield return WebUtility.UrlEncode((string) new CSV(compiledScriptUpdate.Messages.Select(WebUtility.UrlEncode)));
            }
            else
            {
                yield return string.Empty;
            }
            yield return "compiled";
            yield return compiledScriptUpdate.Compiled.ToString();
        }

        void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Takes the sender as the current configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Carries the compile outcome: the updated item, the compiler messages and whether
        /// compilation succeeded.
        /// </summary>
        internal class CompiledScriptUpdate : ScriptUpdate
        {
            public List<string> Messages { get; set; }

            public bool Compiled { get; set; }
        }

        internal class ScriptUpdate
        {
            public InventoryItem InventoryItem { get; set; }
        }

        internal class TaskScriptUpdate : ScriptUpdate
        {
            public OpenMetaverse.Primitives.Primitive Primitive { get; set; }

            public bool Create { get; set; }
        }
    }
}
