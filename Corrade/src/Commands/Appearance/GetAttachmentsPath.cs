/*
 * Lists the agent's attachments with the full inventory path of each attached item in place of its
 * name, giving three strings per attachment: attachment point, path, primitive ID. Each item is
 * first looked up under the inventory root folder. Only if that gives no path is it looked up
 * under the library folder. The path that is found gets that folder's name as a prefix.
 * Configuration tracking and disposal use the same event subscription as the other appearance
 * commands.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Grid;

namespace Corrade.Commands.Appearance
{
    public class GetAttachmentsPath : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public GetAttachmentsPath()
        {
        }

        public GetAttachmentsPath(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name => "getattachmentspath";

        public override IEnumerable<string> Permissions => ["grooming"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var itemValue =
                Grid.Inventory.GetAttachments(_corrade, millisecondsTimeout)
                ?? throw new CommandException(Error.CouldNotRetrieveAttachments);

            foreach ((var primitive, var item, var attachmentPoint) in itemValue)
            {
                // A null or empty path from the root-folder lookup means the item was not placed
                // there, so control falls through to the library lookup below.
                var path = Grid.Inventory.GetInventoryPath(item, _corrade, _corrade.Inventory.Store.RootFolder, '/', '\\');
                if(!string.IsNullOrEmpty(path))
                {
                    // AltDirectorySeparatorChar is '/', so a root named My Inventory and a path
                    // Clothing/Hat give My Inventory/Clothing/Hat.
                    path = $"{_corrade.Inventory.Store.RootFolder.Name}{Path.AltDirectorySeparatorChar}{path}";
                    yield return attachmentPoint.ToString();
                    yield return path;
                    yield return primitive.ID.ToString();
                    // Skips the library lookup once the item has been found under the root folder.
                    continue;
                }

                path = Grid.Inventory.GetInventoryPath(item, _corrade, _corrade.Inventory.Store.LibraryFolder, '/', '\\');
                if(string.IsNullOrEmpty(path))
                {
                    // This is thrown during enumeration, so the triples for earlier attachments
                    // have already been emitted when the error reaches the caller.
                    throw new CommandException(Error.PathNotFound);
                }
                path = $"{_corrade.Inventory.Store.LibraryFolder.Name}{Path.AltDirectorySeparatorChar}{path}";
                yield return attachmentPoint.ToString();
                yield return path;
                yield return primitive.ID.ToString();
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
