/*
 * Provides the "attachoverorreplace" RLV behaviour in the inventory category. Its Manifest passes
 * the unchanged message, rule and sender to the behaviour registered as "attach", so the outcome
 * is whatever that behaviour does with them. The constructor subscribes to configuration changes,
 * and Dispose removes that subscription when one exists.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory;

public class AttachOverOrReplace : Behaviour
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Leaves _configuration null, which the check in Dispose allows for.
    /// </summary>
    public AttachOverOrReplace()
    {
    }

    public AttachOverOrReplace(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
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
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "attachoverorreplace";

    public override BehaviourCategory Category => BehaviourCategory.Inventory;

    public override async Task Manifest(string message, RLVRule rule, UUID senderID)
    {
        // Nothing is checked or altered here; any filtering is left to whichever behaviour handles
        // "attach".
        await _corrade.BehaviourAssemblies.Manifest("attach", message, rule, senderID);
    }

    /// <summary>
    /// Keeps the latest configuration instance, so Dispose unsubscribes from it.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
