/*
 * Handles the script-dialog command. The "action" argument selects one of three paths: purge every
 * tracked ScriptDialog, drop one dialog by its "dialog" UUID, or reply to one with a chosen
 * button. A reply resolves the button from a label, an index or both, and checks the choice
 * against the tracked dialog's Button array. It then removes the dialog from tracking and sends
 * the channel, index, label and item through Self.ReplyToScriptDialog. The command yields no
 * output lines, and every failure surfaces as a CommandException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Scripts
{
    public class ReplyToScriptDialog : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public ReplyToScriptDialog()
        {
        }

        public ReplyToScriptDialog(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler swaps in the sender as the current configuration. Dispose unsubscribes
            // it again, behind a null guard because the parameterless constructor leaves
            // _configuration null.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "replytoscriptdialog";

        /// <summary>
        /// The command declares the "interact" permission for all three actions alike, purge
        /// included.
        /// </summary>
        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            args.GetAs("action", out string action);
            switch (action)
            {
                // Purge clears all tracked dialogs at once and reads no "dialog" argument.
                case "purge":
                    _corrade.TrackedAssemblies.Clear<ScriptDialog>();
                    break;
                case "ignore":
                    IgnoreDialog(args, millisecondsTimeout);
                    break;
                case "reply":
                    await ReplyToDialog(args, millisecondsTimeout);
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }

            // Nothing is yielded; success is signalled only by the absence of an exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task ReplyToDialog(Serialization.ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("dialog", out UUID dialogUUID))
                throw new CommandException(Error.NoDialogSpecified);

            if (!_corrade.TrackedAssemblies.TryGet(dialogUUID, out ScriptDialog scriptDialog))
                throw new CommandException(Error.NoMatchingDialogFound);

            args.GetAs("button", out string buttonLabel);
            // A missing index becomes -1, so an explicit index of -1 is treated the same as no
            // index at all.
            if (!args.GetAs("index", out int buttonIndex))
                buttonIndex = -1;

            if (string.IsNullOrEmpty(buttonLabel) && buttonIndex == -1)
                throw new CommandException(Error.NoLabelOrIndexSpecified);

            // Index only: ElementAtOrDefault gives null for a negative or out-of-range index,
            // which becomes DialogButtonNotFound. With buttons ["Yes","No"], index 1 resolves to
            // "No" and index 2 fails.
            if (string.IsNullOrEmpty(buttonLabel) && buttonIndex != -1)
            {
                // Get the button label via index.
                buttonLabel = scriptDialog.Button.ElementAtOrDefault(buttonIndex);
                if (string.IsNullOrEmpty(buttonLabel))
                    throw new CommandException(Error.DialogButtonNotFound);
            }
            else if (!string.IsNullOrEmpty(buttonLabel) && buttonIndex == -1)
            {
                // Get the button index via label.
                buttonIndex = Array.IndexOf(scriptDialog.Button, buttonLabel);
                // Label only: if labels repeat, Array.IndexOf returns the first matching button's
                // position.
                if (buttonIndex == -1)
                    throw new CommandException(Error.DialogButtonNotFound);
            }
            else if (Array.IndexOf(scriptDialog.Button, buttonLabel) != buttonIndex)
            {
                // Both index and label were specified. Don't do anything fancy, verify they match.
                throw new CommandException(Error.DialogButtonNotFound);
            }

            // Every check above runs before this removal, so a rejected reply leaves the dialog
            // tracked and retryable. Once removed, the dialog cannot be answered again through
            // this command.
            _corrade.TrackedAssemblies.Remove<ScriptDialog>(dialogUUID);

            _corrade.Self.ReplyToScriptDialog(scriptDialog.Channel, buttonIndex, buttonLabel, scriptDialog.Item);
        }

        private void IgnoreDialog(Serialization.ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("dialog", out UUID dialogUUID))
                throw new CommandException(Error.NoDialogSpecified);

            if (!_corrade.TrackedAssemblies.TryGet(dialogUUID, out ScriptDialog scriptDialog))
                throw new CommandException(Error.NoMatchingDialogFound);

            // Ignoring only forgets the dialog locally; nothing is sent back to the script.
            _corrade.TrackedAssemblies.Remove<ScriptDialog>(dialogUUID);
        }
    }
}
