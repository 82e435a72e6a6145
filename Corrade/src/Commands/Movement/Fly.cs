/*
 * Turns the agent's flight on or off, or reports whether it is flying. For "start" and "stop" the
 * agent is first made to stand if it is seated, and its animations are cleared. Then flight is
 * set. "get" yields the current flight flag. The constructor subscribes to configuration changes,
 * and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;

namespace Corrade.Commands.Movement;
public class Fly : Command
{
    public Fly()
    {
    }

    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public Fly(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler repoints _configuration at whichever configuration object raised the change,
        // and Dispose detaches it again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "fly";

    public override IEnumerable<string> Permissions => new[] { "movement" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // A missing action fails with the same error as an unrecognised one.
        if (!args.GetAs("action", out string action))
            throw new CommandException(Error.UnknownAction);
        switch (action)
        {
            case "start":
            case "stop":
                // SittingOn is non-zero when the agent sits on an object, so standing covers both
                // ground sits and object sits before flight changes.
                if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                    _corrade.Self.Stand();

                await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
                // The switch only gets here for exactly "start" or "stop", so this passes true for
                // "start" and false for "stop".
                _corrade.Self.Fly(action.Equals("start", StringComparison.OrdinalIgnoreCase));
                break;
            case "get":
                // Yields the flag as text, "True" or "False".
                yield return _corrade.Self.Movement.Fly.ToString();
                break;
            default:
                throw new CommandException(Error.UnknownAction);
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
