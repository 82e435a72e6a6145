/*
 * Implements the "searchinventory" command, which needs the "inventory" permission. It compiles
 * the caller's "pattern" argument as a regular expression and walks the agent's inventory root and
 * library folder recursively. For each matching item or folder it streams back three strings: the
 * type name, the escaped name and the UUID. An optional "type" CSV narrows the results to the
 * listed asset types, and optional "options" set the regex options. The constructor subscribes to
 * configuration changes and Dispose unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;
using CorradeConfiguration;

namespace Corrade.Commands.Inventory
{
    public class SearchInventory : Command
    {
        private readonly CancellationToken _cancellationToken = CancellationToken.None;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        public SearchInventory()
        {
        }

        public SearchInventory(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler keeps _configuration pointing at the sender of the latest change;
            // Dispose removes it so the configuration's event no longer references this command.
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

        public override string Name => "searchinventory";

        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            #region Build local type list.

            // Names missing from Constants.Grid.ASSET_TYPES are dropped silently, so a list made
            // only of unknown names leaves the bag empty and turns filtering off entirely.
            ConcurrentBag<AssetType> typeFilters = new();
            if (args.GetAs("type", out CSV types))
            {
                foreach (var type in types)
                {
                    if (Constants.Grid.ASSET_TYPES.TryGetValue(type, out AssetType t))
                    {
                        typeFilters.Add(t);
                    }
                }
            }

            #endregion

            if (!args.GetAs("options", out RegexOptions regexOptions))
            {
                // Without an "options" argument the pattern is compiled with RegexOptions.Compiled
                // alone.
                regexOptions = RegexOptions.Compiled;
            }

            if (!args.GetAs("pattern", out string regex))
            {
                throw new CommandException(Error.NoPatternProvided);
            }

            Regex rx;
            try
            {
                // A timeout of zero or less means matching never times out, while 5000 allows five
                // seconds per match; any construction failure, such as an invalid pattern, becomes
                // CouldNotCompileRegularExpression.
                rx = new Regex(regex, regexOptions,
                    millisecondsTimeout > 0
                        ? TimeSpan.FromMilliseconds(millisecondsTimeout)
                        : Regex.InfiniteMatchTimeout);
            }
            catch
            {
                throw new CommandException(Error.CouldNotCompileRegularExpression);
            }

            #region Process inventory entries.

            // Union drops entries that compare equal across the two walks, and each walk receives
            // the same millisecondsTimeout.
            foreach (var inventory in
                     global::Corrade.Grid.Inventory.GetInventoryRecursive(_corrade,
                         _corrade.Inventory.Store.RootFolder.UUID,
                         millisecondsTimeout).Union(
                         global::Corrade.Grid.Inventory.GetInventoryRecursive(_corrade,
                             _corrade.Inventory.Store.LibraryFolder.UUID,
                             millisecondsTimeout)))
            {
                // Only the name is tested, so a pattern like "^Box" matches "Box 1" but not "My
                // Box".
                if (!rx.IsMatch(inventory.Name))
                    continue;
                switch (inventory)
                {
                    case InventoryItem item:
                    {
                        // An empty filter bag lets every matching item through.
                        if (typeFilters.Any() &&
                            !typeFilters.Contains(item.AssetType))
                            continue;
                        yield return Enum.GetName(typeof(AssetType), item.AssetType);
                        // Slashes are escaped, so a name "a/b" is returned as "a\/b".
                        yield return inventory.Name.Replace("/", @"\/",
                            StringComparison.OrdinalIgnoreCase);
                        yield return inventory.UUID.ToString();
                        break;
                    }
                    case InventoryFolder folder:
                    {
                        // Folders are filtered by casting their FolderType to AssetType and
                        // comparing the numbers, but they are reported under their FolderType
                        // name.
                        if (typeFilters.Any() &&
                            !typeFilters.Contains((AssetType)folder.PreferredType))
                            continue;
                        yield return Enum.GetName(typeof(FolderType), folder.PreferredType);
                        yield return inventory.Name.Replace("/", @"\/",
                            StringComparison.OrdinalIgnoreCase);
                        yield return inventory.UUID.ToString();
                        break;
                    }
                }
            }

            #endregion
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The field is replaced with the sender rather than updated field by field.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
