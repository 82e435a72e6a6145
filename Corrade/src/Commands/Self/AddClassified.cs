/*
 * Implements the "addclassified" command, which creates or updates a classified ad for the
 * logged-in agent. It reads the position, texture item, name, description, price, category and
 * renew flag from the script input. It then fetches the agent's existing classifieds, reuses the
 * ID of one with the same name or generates a new ID, and sends the update. The configuration
 * reference is replaced whenever the configuration raises PropertyChanged, and Dispose removes
 * that subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using static OpenMetaverse.DirectoryManager;

namespace Corrade.Commands.Self
{
    public class AddClassified : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public AddClassified()
        {
        }

        public AddClassified(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose undoes this subscription, so each instance built through this constructor
            // must be disposed to stop receiving configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // When the parameterless constructor was used, nothing was subscribed and
            // _configuration is null, so the unsubscribe is skipped.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "addclassified";

        public override IEnumerable<string> Permissions
        {
            get { return new[] { "grooming", "economy" }; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            Vector3d position;
            // Without an explicit position, the ad is placed at the agent's current global
            // position.
            if (!args.GetAs("position", out position))
                position = _corrade.Self.GlobalPosition;
            InventoryTexture item;
            bool remote;
            // The item must resolve to an inventory texture, because its AssetUUID becomes the
            // ad's snapshot.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out item, out remote))
                throw new CommandException(Error.InventoryItemNotFound);
            string name;
            if (!args.GetAs("name", out name))
                throw new CommandException(Error.EmptyClassifiedName);
            string description;
            if (!args.GetAs("description", out description))
                description = string.Empty;
            (bool success, ConcurrentDictionary<UUID, string> classifieds) = await Grid.Services.GetAvatarClassifieds(_corrade, _corrade.Self.AgentID,
                millisecondsTimeout, _cancellationToken);
            // If the existing classifieds could not be fetched, the command stops before sending
            // anything.
            if (!success)
                throw new CommandException(Error.TimeoutGettingClassifieds);
            var id = UUID.Zero;
            // Names are matched exactly and case-sensitively, so "Shop" updates an existing "Shop"
            // ad while "shop" creates a new one.
            if (classifieds.Any(o => string.Equals(o.Value, name, StringComparison.Ordinal)))
                id = classifieds.First(o => string.Equals(o.Value, name, StringComparison.Ordinal)).Key;
            // On Second Life, a new ad is refused once 100 exist, but an existing ad can still be
            // updated at that limit.
            if (Grid.Helpers.IsSecondLife(_corrade) && id.Equals(UUID.Zero) && classifieds.Count >= 100)
                throw new CommandException(Error.MaximumAmountOfClassifiedsReached);
            if (id.Equals(UUID.Zero))
                id = UUID.Random();
            int price;
            if (!args.GetAs("price", out price))
                throw new CommandException(Error.InvalidPrice);
            ClassifiedCategories type;
            args.GetAs(
                "type", out type);
            string renew;
            bool adRenew;
            // Renew falls back to false when it is absent or not a boolean, so "yes" gives false
            // while "True" gives true.
            if (!args.GetAs("renew", out renew) || !bool.TryParse(renew, out adRenew)) adRenew = false;
            _corrade.Self.UpdateClassifiedInfo(id, type, item.AssetUUID, price,
                position, name, description, adRenew);
            // The command yields no output.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
