/*
 * Reports the viewer effects currently tracked by the running instance, one effect kind per call.
 * The command reads the "effect" argument, picks look, point, sphere or beam, and lists every
 * tracked effect of that kind as a flat run of alternating key and value strings. Values are
 * produced lazily as the caller enumerates. The configuration reference is kept current by a
 * PropertyChanged handler attached in the constructor and detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Types;

namespace Corrade.Commands.Appearance;

public class GetViewerEffects : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;

    private readonly Log _log;

    /// <summary>
    /// Leaves every field at its default and attaches no configuration handler, so Dispose finds a
    /// null configuration and skips the unsubscribe.
    /// </summary>
    public GetViewerEffects() { }

    public GetViewerEffects(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The configuration keeps a reference to this command through the handler until Dispose
        // removes it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "getviewereffects";

    /// <summary>
    /// Set in the constructor, then replaced by Configuration_PropertyChanged whenever the
    /// configuration raises a change.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public override IEnumerable<string> Permissions => ["interact"];

    protected override void Dispose(bool disposing)
    {
        // Guards instances built with the parameterless constructor, where no handler was ever
        // attached.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Matching below is exact and case-sensitive, so any value outside the four names ends in
        // the default branch.
        args.GetAs("effect", out string type);
        switch (type)
        {
            case "look":
                // Each look effect yields five key/value pairs, ten strings, so two tracked
                // effects give twenty strings in total.
                foreach (var effect in _corrade.TrackedAssemblies.List<LookAtEffect>())
                {
                    yield return "effect";
                    yield return effect.Effect.ToString();
                    yield return "source";
                    yield return effect.Source.ToString();
                    yield return "target";
                    yield return effect.Target.ToString();
                    yield return "offset";
                    yield return effect.Offset.ToString();
                    yield return "type";
                    // Enum.GetName returns null when Type holds a value that is not a named
                    // LookAtType member.
                    yield return Enum.GetName(typeof (LookAtType), effect.Type);
                }

                break;
            case "point":
                foreach (var effect in _corrade.TrackedAssemblies.List<PointAtEffect>())
                {
                    yield return "effect";
                    yield return effect.Effect.ToString();
                    yield return "source";
                    yield return effect.Source.ToString();
                    yield return "target";
                    yield return effect.Target.ToString();
                    yield return "offset";
                    yield return effect.Offset.ToString();
                    yield return "type";
                    // Same pair layout as the look case, with the type named from PointAtType
                    // instead.
                    yield return Enum.GetName(typeof (PointAtType), effect.Type);
                }

                break;
            case "sphere":
                foreach (var effect in _corrade.TrackedAssemblies.List<SphereEffect>())
                {
                    yield return "effect";
                    yield return effect.Effect.ToString();
                    yield return "offset";
                    yield return effect.Offset.ToString();
                    yield return "color";
                    yield return effect.Color.ToString();
                    yield return "alpha";
                    // Alpha and Duration use the en-US culture so the decimal separator stays a
                    // period whatever the host culture is.
                    yield return effect.Alpha.ToString(Utils.EnUsCulture);
                    yield return "duration";
                    yield return effect.Duration.ToString(Utils.EnUsCulture);
                    yield return "termination";
                    // Day-month-year with a 24-hour clock and no time zone marker, so readers must
                    // know which clock the termination was stored in.
                    yield return effect.Termination.ToString("dd-MM-yyyy HH:mm:ss");
                }

                break;
            case "beam":
                // Beam effects yield eight pairs, sixteen strings each, the longest record of the
                // four kinds.
                foreach (var effect in _corrade.TrackedAssemblies.List<BeamEffect>())
                {
                    yield return "effect";
                    yield return effect.Effect.ToString();
                    yield return "offset";
                    yield return effect.Offset.ToString();
                    yield return "source";
                    yield return effect.Source.ToString();
                    yield return "target";
                    yield return effect.Target.ToString();
                    yield return "color";
                    yield return effect.Color.ToString();
                    yield return "alpha";
                    yield return effect.Alpha.ToString(Utils.EnUsCulture);
                    yield return "duration";
                    yield return effect.Duration.ToString(Utils.EnUsCulture);
                    yield return "termination";
                    yield return effect.Termination.ToString("dd-MM-yyyy HH:mm:ss");
                }

                break;
            default:
                // Thrown only once enumeration starts and reaches the switch, not when
                // ExecuteCommand is first called.
                throw new CommandException(Error.InvalidViewerEffect);
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Takes whichever object raised the event as the new configuration, so the command follows
        // a replaced instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
