/*
 * Handles the "setprimitivematerial" command. It reads an optional search range, a required item
 * and a material from the script input, then looks up the matching primitive within that range. It
 * picks the connected simulator whose handle equals the primitive's region handle and asks the
 * object manager to set the material there. Each step that fails throws a CommandException with
 * its own error, so nothing is sent unless the primitive, its region and the material are all
 * resolved. A PropertyChanged handler, attached in the full constructor and detached on disposal,
 * keeps the stored configuration current.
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
using OpenMetaverse.Types;

namespace Corrade
{
    namespace Commands
    {
        namespace Objects
        {
            public class SetPrimitiveMaterial : Command
            {
                private readonly CancellationToken _cancellationToken;
                private readonly Corrade _corrade;
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private Log _log;

                /// <summary>
                /// Leaves every field at its default, so _configuration stays null and no handler
                /// is attached; Dispose allows for this by checking for null.
                /// </summary>
                public SetPrimitiveMaterial()
                {
                }

                public SetPrimitiveMaterial(Corrade corrade,
                                                   CorradeConfiguration.CorradeConfiguration configuration,
                                                   Log log,
                                                   CancellationToken cancellationToken)
                    : base(corrade, configuration, log, cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Subscribing ties this command to the configuration's event; the matching
                    // removal in Dispose stops the configuration from keeping a reference to this
                    // command.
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

                public override string Name => "setprimitivematerial";

                public override IEnumerable<string> Permissions => new[]
                {
                    "interact"
                };

                /// <summary>
                /// Yields nothing; the outcome is either normal completion or a CommandException
                /// from the first input or lookup that fails.
                /// </summary>
                protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
                    int millisecondsTimeout)
                {
                    float range;
                    if (!args.GetAs("range",
                            out range))
                    {
                        // With no "range" argument, the search radius falls back to the camera's
                        // Far value.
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

                    // The change must reach the simulator that holds the primitive, so connected
                    // simulators are matched on their Handle against the primitive's RegionHandle.
                    Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle)!;

                    if (simulator == null)
                    {
                        throw new CommandException(Error.RegionNotFound);
                    }

                    Material material;
                    // The material is read only after the lookup has succeeded, so a missing or
                    // unreadable material reports UnknownMaterialType rather than a lookup error.
                    if (!args.GetAs("material", out material))
                    {
                        throw new CommandException(Error.UnknownMaterialType);
                    }

                    // A LocalID only identifies an object within one simulator, which is why the
                    // simulator found above is passed with it.
                    _corrade
                    .Objects
                    .SetMaterial(simulator,
                                    primitive.LocalID,
                                    material);

                    yield break;
                }

                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    // Any property change replaces the stored configuration with the sender, cast
                    // to the configuration type.
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                }
            }
        }
    }
}
