/*
 * Lists pending inventory offers as one flat key/value string sequence. The command walks every
 * InventoryOffer held in the tracked collection and, for each one whose event args are
 * InventoryObjectOfferedEventArgs and whose sender name TryGetFullName accepts, yields five pairs:
 * firstname, lastname, type, message and session. The constructor subscribes to the
 * configuration's PropertyChanged event so the stored configuration follows later changes, and
 * Dispose removes that handler. The parameterless constructor leaves every field unset.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using OpenMetaverse;

namespace Corrade.Commands.Inventory;

public class GetInventoryOffers : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetInventoryOffers()
    {
    }

    public GetInventoryOffers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "getinventoryoffers";

    public override IEnumerable<string> Permissions => new[] { "inventory" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Offers with other event args, or whose sender name TryGetFullName rejects, yield
        // nothing. Each accepted offer adds exactly ten strings, always alternating key then
        // value.
        foreach (var o in _corrade.TrackedAssemblies.List<InventoryOffer>())
        {
            var data = o.Args;
            if (data is InventoryObjectOfferedEventArgs inventoryObjectOfferedEventArgs &&
                inventoryObjectOfferedEventArgs.Offer.FromAgentName.TryGetFullName(out var fullName))
            {
                yield return "firstname";
                yield return fullName.FirstName;
                yield return "lastname";
                yield return fullName.LastName;
                yield return "type";
                yield return inventoryObjectOfferedEventArgs.AssetType.ToString();
                yield return "message";
                yield return inventoryObjectOfferedEventArgs.Offer.Message;
                yield return "session";
                yield return inventoryObjectOfferedEventArgs.Offer.IMSessionID.ToString();
            }
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the held configuration with the instance that raised the event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
