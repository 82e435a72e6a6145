/*
 * Handles the "setprimitivename" command. It reads the new name and, on Second Life grids, rejects
 * names longer than 63 characters before any search is made. It then reads an optional range and a
 * required item and finds the primitive. Next it picks the connected simulator that matches the
 * primitive's region handle and sends the rename through the object manager. Lookup failures throw
 * CommandException with distinct errors. A PropertyChanged handler keeps the stored configuration
 * current between the constructor and Dispose.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade
{
    namespace Commands
    {
        namespace Objects
        {
            public class SetPrimitiveName : Command
            {
                private readonly CancellationToken _cancellationToken;
                private readonly Corrade _corrade;
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private Log _log;

                /// <summary>
                /// Leaves _configuration null and attaches no handler, which is why Dispose checks
                /// for null before detaching.
                /// </summary>
                public SetPrimitiveName()
                {
                }

                public SetPrimitiveName(Corrade corrade,
                                               CorradeConfiguration.CorradeConfiguration configuration,
                                               Log log,
                                               CancellationToken cancellationToken)
                    : base(corrade, configuration, log, cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Paired with the removal in Dispose; both must use the same handler method
                    // for the detach to take effect.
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

                public override string Name => "setprimitivename";

                public override IEnumerable<string> Permissions => new[]
                {
                    "interact"
                };

                /// <summary>
                /// The length check runs first, so an oversized name fails with NameTooLarge
                /// without spending time on a primitive search.
                /// </summary>
                protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
                    int millisecondsTimeout)
                {
                    string name;
                    args.GetAs("name", out name);

                    // 0x3F is 63: on Second Life a 64-character name throws NameTooLarge, while a
                    // 63-character name passes; other grids skip this limit.
                    if (Grid.Helpers.IsSecondLife(_corrade) && name.Length > 0x3F)
                    {
                        throw new CommandException(Error.NameTooLarge);
                    }

                    float range;
                    if (!args.GetAs("range",
                            out range))
                    {
                        // Defaults the search radius to the camera's Far value when no range is
                        // supplied.
                        range = _corrade.Self.Movement.Camera.Far;
                    }

                    string item;
                    if (!args.GetAs("item", out item))
                    {
                        throw new CommandException(Error.NoItemSpecified);
                    }

                    (bool success, Primitive primitive) = await Grid.Services.FindPrimitive(_corrade, item, range,
                        millisecondsTimeout, _cancellationToken);

                    if (!success)
                    {
                        throw new CommandException(Error.PrimitiveNotFound);
                    }

                    // Matches the primitive's RegionHandle against each connected simulator's
                    // Handle; a primitive whose region has no connected simulator ends in
                    // RegionNotFound.
                    Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle)!;

                    if (simulator == null)
                    {
                        throw new CommandException(Error.RegionNotFound);
                    }

                    // The simulator and LocalID together address the object, because a LocalID is
                    // only unique within its own simulator.
                    _corrade
                    .Objects
                    .SetName(simulator,
                                    primitive.LocalID,
                                    name);

                    yield break;
                }

                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    // Replaces the stored configuration with the event's sender on every property
                    // change, whatever property changed.
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                }
            }
        }
    }
}
