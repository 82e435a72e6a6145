/*
 * Implements the "getprimitivesdata" command, which gathers a set of primitives chosen by the
 * "entity" argument, refreshes them through Services.UpdatePrimitives, and streams each one as CSV
 * lines holding the fields listed in "data". The optional arguments default to the camera's far
 * distance for range, the agent's own sim position for position, and the current simulator for
 * region. Each entity value routes to one of five private helpers, and any other value raises
 * UnknownEntity. A PropertyChanged handler keeps the configuration reference current, and Dispose
 * detaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class GetPrimitivesData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetPrimitivesData()
        {
        }

        public GetPrimitivesData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription is balanced in Dispose, which removes the handler before the base
            // class is disposed.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so Dispose must not
            // unsubscribe in that case.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getprimitivesdata";

        public override IEnumerable<string> Permissions => new[]
        {
            "interact"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Process optional arguments
            if (!args.GetAs("data", out CSV data))
                data = new CSV();
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("position", out Vector3 position))
                position = _corrade.Self.SimPosition;
            Simulator simulator = _corrade.Network.CurrentSim;
            // The region name is matched case-insensitively among the connected simulators. A name
            // with no match leaves simulator null and fails with RegionNotFound, even though the
            // current simulator exists.
            if (args.GetAs("region", out string region))
                simulator = _corrade.Network.Simulators.FirstOrDefault(
                    sim => string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
            if (simulator is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }
            // Decide mode of operation
            if (!args.GetAs("entity", out string entity))
            {
                // A missing entity becomes an empty string, which matches no case and falls
                // through to UnknownEntity.
                entity = string.Empty;
            }
            // All matches are collected here first, so UpdatePrimitives gets a single list to
            // refresh before any output is produced.
            var results = new List<Primitive>();
            switch (entity)
            {
                // Range mode uses only the range. The region and position arguments play no part
                // in it.
                case "range":
                    // mode is within specified range
                    results.AddRange(GetRangePrimitives(_corrade, range, _cancellationToken));
                    break;

                case "world":
                    // world
                    results.AddRange(GetWorldPrimitives(_corrade, range, _cancellationToken));
                    break;

                case "parcel":
                    // everything on the parcel at the position
                    await foreach (var primitive in GetParcelPrimitives(_corrade, simulator, position, millisecondsTimeout, _cancellationToken))
                    {
                        results.Add(primitive);
                    }

                    break;

                // Region mode takes every primitive in the chosen simulator, so range and position
                // are ignored.
                case "region":
                    // everything in the region
                    results.AddRange(GetRegionPrimitives(_corrade, simulator, millisecondsTimeout));
                    break;

                // The agent is resolved from the arguments first, and the avatar is then looked up
                // by that UUID among avatars within range.
                case "avatar":
                    // objects attached to an avatar
                    results.AddRange(GetAvatarPrimitives(_corrade,
                        await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken),
                        range, _cancellationToken));
                    break;

                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            // Every refreshed primitive is serialised separately, and its CSV lines are yielded in
            // order, so the output is one concatenated stream.
            await foreach (var primitive in Services.UpdatePrimitives(_corrade, millisecondsTimeout, results, _cancellationToken))
            {
                foreach (var line in ScriptSerializer.ObjectToCSV(primitive, data))
                {
                    yield return line;
                }
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration, so later reads see the object that
            // raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private static IEnumerable<Primitive> GetAvatarPrimitives(GridClient corrade, UUID agentUUID, float range,
            CancellationToken cancellationToken)
        {
            // Only avatars within range are searched, so an agent outside range fails with
            // AvatarNotInRange even if it is present in the region.
            var avatar = Services.GetAvatars(corrade, range, cancellationToken).FirstOrDefault(c => c.ID.Equals(agentUUID));
            if (avatar is null)
            {
                throw new CommandException(Error.AvatarNotInRange);
            }

            // Attachments are matched by ParentID equal to the avatar's LocalID, so only
            // primitives parented directly to the avatar are returned.
            foreach (var primitive in Services.GetPrimitives(corrade, range, cancellationToken)
                         .Where(p => p.ParentID.Equals(avatar.LocalID)))
            {
                yield return primitive;
            }
        }

        private static IEnumerable<Primitive> GetRegionPrimitives(Corrade corrade, Simulator simulator, int millisecondsTimeout)
        {
            foreach (var primitive in Services.GetPrimitives(corrade, simulator, millisecondsTimeout))
                yield return primitive;
        }

        private static async IAsyncEnumerable<Primitive> GetParcelPrimitives(Corrade corrade, Simulator simulator,
            Vector3 position, int millisecondsTimeout, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            (bool success, Parcel parcel) =
                await Services.GetParcelAtPosition(corrade, simulator, position, millisecondsTimeout,
                    cancellationToken);
            // Because this is an async iterator, the CouldNotFindParcel exception surfaces only
            // when the caller begins enumerating.
            if (!success)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }

            // Primitives are selected by the parcel's LocalID rather than by distance from the
            // position.
            await foreach (var primitive in Services.GetPrimitives(corrade, parcel.LocalID, millisecondsTimeout, cancellationToken))
                yield return primitive;
        }

        private static IEnumerable<Primitive> GetWorldPrimitives(GridClient corrade, float range, CancellationToken cancellationToken)
        {
            // Each primitive's parent chain is walked in the current simulator, and any whose
            // ancestor is an Avatar is dropped. This removes attachments and leaves only in-world
            // objects within range. The region argument has no effect here.
            foreach (var primitive in Services.GetPrimitives(corrade, range, cancellationToken).Where(p =>
                         Services.FindParentRecursive(corrade.Network.CurrentSim, p, cancellationToken) is not Avatar))
            {
                yield return primitive;
            }
        }

        private static IEnumerable<Primitive> GetRangePrimitives(GridClient corrade, float range, CancellationToken cancellationToken)
        {
            // This passes the range query through unchanged, with no filtering on parents or
            // parcel.
            foreach (var primitive in Services.GetPrimitives(corrade, range, cancellationToken))
            {
                yield return primitive;
            }
        }
    }
}
