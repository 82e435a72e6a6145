/*
 * Answers an RLV getinv query by chatting a comma-separated list of subfolder names on the channel
 * given as the rule's parameter. The #RLV folder is first looked up from the inventory root with
 * case-sensitive matching. If the rule's option is given, it is then resolved beneath that folder
 * with '/' as the separator and case-insensitive matching. Only direct child folders whose names
 * do not start with a dot are listed. After the channel check, each failure (no #RLV folder,
 * option not a folder, contents not fetched, or nothing to list) replies with an empty message,
 * while a bad channel gets no reply.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory
{
    public class GetInv : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetInv()
        {
        }

        public GetInv(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade,
            configuration,
            log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each configuration change replaces _configuration with the object that raised the
            // event; Dispose unsubscribes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Guards instances made by the parameterless constructor, where _configuration stays
            // null.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getinv";

        public override BehaviourCategory Category => BehaviourCategory.Inventory;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // A parameter that fails to parse with Utils.EnUsCulture, or is below 1, ends the call
            // without any chat.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
                return;
            var attachments = Grid.Inventory.FindInventory(_corrade, "#RLV", '/', null, Constants.Corrade.servicesTimeout,
                _corrade.Inventory.Store.RootFolder, StringComparison.Ordinal);
            // A null result and a result that is not a folder both fail this pattern test and get
            // an empty reply.
            if (!(attachments is InventoryFolder attachmentsFolder))
            {
                _corrade.Self.Chat(string.Empty, channel,
                    ChatType.Normal);
                return;
            }
            InventoryFolder folder;
            if (string.IsNullOrEmpty(rule.Option))
            {
                folder = attachmentsFolder;
            }
            else
            {
                // The option is a path relative to #RLV, for example "clothes/shoes"; unlike the
                // #RLV lookup itself, matching here ignores case.
                var item = Grid.Inventory.FindInventory(_corrade, rule.Option,
                    '/',
                    null, Constants.Corrade.servicesTimeout,
                    attachmentsFolder,
                    StringComparison.OrdinalIgnoreCase);
                if (!(item is InventoryFolder itemFolder))
                {
                    _corrade.Self.Chat(string.Empty, channel,
                        ChatType.Normal);
                    return;
                }

                folder = itemFolder;
            }
            // Requests child folders only (folders true, items false) sorted by date, waiting at
            // most the services timeout; a null result means the contents could not be fetched.
            var folderContents = _corrade.Inventory.FolderContents(folder.UUID, folder.OwnerID,
                true, false, InventorySortOrder.ByDate, Constants.Corrade.servicesTimeout);
            if (folderContents == null)
            {
                _corrade.Self.Chat(string.Empty, channel,
                    ChatType.Normal);
                return;
            }

            var folders = new ConcurrentBag<string>();
            foreach (var inventoryItem in folderContents)
            {
                // Items and dot-prefixed folders such as ".hidden" are skipped, so a folder
                // holding only those leads to the empty reply below.
                if (!(inventoryItem is InventoryFolder childFolder) || childFolder.Name.StartsWith("."))
                    continue;
                folders.Add(childFolder.Name);
            }

            if (!folders.Any())
            {
                _corrade.Self.Chat(string.Empty, channel,
                    ChatType.Normal);
                return;
            }
            // Names are joined without spaces, such as "hats,shoes"; their order is whatever the
            // bag enumerates, which need not match the requested date order.
            _corrade.Self.Chat(string.Join(",", folders), channel,
                ChatType.Normal);
        }
        
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The direct cast expects events raised by a CorradeConfiguration object.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
