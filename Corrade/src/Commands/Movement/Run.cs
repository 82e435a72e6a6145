/*
 * Handles the "run" command under the movement permission. The action argument either turns the
 * agent's always-run flag on or off and pushes that change to the simulator, or reports the
 * current flag. The held configuration is kept current through its PropertyChanged event and
 * unsubscribed on disposal.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using NucleusConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Movement;

public class Run : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Leaves every field unset, so the null check in Dispose matters for instances built this way.
    /// </summary>
    public Run()
    {
    }

    public Run(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "run";

    public override IEnumerable<string> Permissions => ["movement"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        args.GetAs("action", out string action);
        switch (action)
        {
            case "enable":
                _corrade.Self.Movement.AlwaysRun = true;
                // Setting the flag alone changes only local state; sending the update is what
                // passes it on.
                _corrade.Self.Movement.SendUpdate(true);
                break;

            case "disable":
                _corrade.Self.Movement.AlwaysRun = false;
                _corrade.Self.Movement.SendUpdate(true);
                break;

            case "get":
                // bool.ToString gives "True" or "False".
                yield return _corrade.Self.Movement.AlwaysRun.ToString();
                break;

            default:
                // Any action other than enable, disable or get ends with this error and yields
                // nothing.
                throw new CommandException(Error.UnknownAction);
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the held configuration with the object that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
}
