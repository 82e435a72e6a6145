/*
 * Implements the getgroupsdata command, which needs the "group" permission: for each target, given
 * as a UUID or a group name, it resolves a group UUID, requests that group's record from the grid
 * and yields the strings the script serializer produces from the record and the requested data
 * list. The constructor subscribes to the configuration's change notifications so the stored
 * configuration follows the latest instance, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups
{
    /// <summary>
    ///     Get the information for a group.
    /// </summary>
    public class GetGroupsData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field at its default, so Dispose must tolerate a null configuration.
        /// </summary>
        public GetGroupsData()
        {
        }

        public GetGroupsData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The configuration holds a reference to this command through the handler until
            // Dispose unsubscribes it.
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

        public override string Name => "getgroupsdata";

        public override IEnumerable<string> Permissions
        {
            get { return ["group"]; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing data argument becomes an empty CSV that is still passed to the serializer.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // With no target argument the loop runs zero times and the command yields nothing.
            if (!args.GetAs("target", out CSV targets))
            {
                targets = new CSV();
            }

            foreach (string target in targets)
            {
                // Resolve group UUID from target.
                if (!UUID.TryParse(target, out UUID groupUUID))
                {
                    (bool success, UUID value, Exception exception) = await Resolvers.GroupNameToUUID(_corrade, target,
                        millisecondsTimeout, _cancellationToken);
                    // Rethrows the resolver's exception, ending the enumeration; strings already
                    // yielded for earlier targets remain with the caller.
                    if (!success)
                    {
                        throw exception;
                    }

                    groupUUID = value;
                }

                // Get the group information.
                (bool succeeded, OpenMetaverse.Group groupData)= await Services.RequestGroup(_corrade,
                    groupUUID, millisecondsTimeout, _cancellationToken);
                // A failed request stops all remaining targets.
                if (!succeeded)
                {
                    throw new CommandException(Error.GroupNotFound);
                }

                foreach (string o in ScriptSerializer.ObjectToCSV(groupData, data))
                {
                    yield return o;
                }
            }
        }

        /// <summary>
        ///     Fires when a property changes.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event data.</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with whatever object raised the event, cast to the
            // configuration type.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
