/*
 * Applies a batch of animation start and stop requests to the bot's own avatar and yields the name
 * of each item it accepted. ExecuteCommand first calls Deanimate, then reads the "item" list as
 * key/value pairs. Each key is resolved to an animation asset UUID and each value is parsed as a
 * start flag. All the flags are sent together in a single Animate call at the end. A configuration
 * change handler keeps _configuration pointing at the latest configuration object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Appearance
{
    public class BatchAnimation : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public BatchAnimation()
        {
        }

        public BatchAnimation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription again so the configuration does not keep a
            // reference to a disposed command.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "batchanimation";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override IEnumerable<string> Permissions => new[] {"grooming"};

        protected override async System.Collections.Generic.IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // This runs before any item is read, so it happens even when the list is empty or
            // nothing in it parses.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

            if (!args.GetAs("item", out CSV items))
            {
                // A missing "item" list yields nothing and sends Animate an empty dictionary.
                items = new CSV();
            }

            var animationNames = new HashSet<string>();
            var animationDictionary = new Dictionary<UUID, bool>();

            foreach (var entry in items.ToKeyValue())
            {
                UUID animationUUID;
                // A key that is not a UUID is treated as an inventory path split on '/' or '\\'.
                if (!UUID.TryParse(entry.Key, out animationUUID))
                {
                    var inventoryBase = Grid.Inventory.FindInventory(_corrade, entry.Key,
                        '/',
                        '\\',
                        millisecondsTimeout);
                    var inventoryItem = inventoryBase as InventoryAnimation;
                    // Paths that are not found or that are not animations are skipped silently.
                    if (inventoryItem == null)
                    {
                        continue;
                    }

                    animationUUID = inventoryItem.AssetUUID;
                }

                bool start;
                // Values must parse as a bool, such as "True" or "false", or the whole pair is
                // skipped and not yielded.
                if (!bool.TryParse(entry.Value, out start))
                {
                    continue;
                }

                // The last value wins, so "Dance,True,Dance,False" stops Dance. Keys that resolve
                // to the same UUID also overwrite each other.
                animationDictionary[animationUUID] = start;

                // Each distinct key is yielded once, even if it repeats.
                if (animationNames.Contains(entry.Key))
                    continue;

                animationNames.Add(entry.Key);

                yield return entry.Key;
            }

            // This runs only after the caller has enumerated to the end, so stopping early sends
            // nothing.
            _corrade.Self.Animate(animationDictionary, true);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
