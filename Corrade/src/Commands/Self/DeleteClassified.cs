/*
 * Deletes one of the agent's own classifieds, chosen by its name. ExecuteCommand requires a name,
 * fetches the agent's classifieds through Services.GetAvatarClassifieds within the caller's
 * timeout and cancellation token, and maps the name to a classified UUID. It then asks the grid to
 * delete that classified and yields no output. Each failure is reported as a distinct
 * CommandException: a missing name, a failed fetch and a name with no match. As in the other self
 * commands, the configuration reference is replaced on PropertyChanged and the handler is removed
 * on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class DeleteClassified : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public DeleteClassified()
        {
        }

        public DeleteClassified(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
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

        public override string Name => "deleteclassified";

        public override IEnumerable<string> Permissions =>
            new[] { "grooming" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("name", out string name))
                throw new CommandException(Error.EmptyClassifiedName);
            (bool success, var classifieds) = await Services.GetAvatarClassifieds(_corrade,
                _corrade.Self.AgentID, millisecondsTimeout, _cancellationToken);
            // A false success flag is reported as a timeout, whatever caused the fetch to fail.
            if (!success)
                throw new CommandException(Error.TimeoutGettingClassifieds);
            // UUID.Zero marks "no match", so a classified whose key is itself UUID.Zero would also
            // be reported as not found.
            var classifiedUUID = UUID.Zero;
            // The comparison is ordinal, so it is case- and culture-sensitive: a request for
            // "shop" does not match a classified named "Shop". If several classifieds share the
            // name, First picks the earliest one in the collection's enumeration order, and only
            // that one is deleted.
            if (classifieds.Any(
                    classified =>
                        string.Equals(classified.Value, name, StringComparison.Ordinal)))
                classifiedUUID = classifieds
                    .First(
                        classified =>
                            string.Equals(classified.Value, name, StringComparison.Ordinal))
                    .Key;
            if (classifiedUUID == UUID.Zero)
                throw new CommandException(Error.ClassifiedNotFound);
            // The delete request is sent and not awaited, so a successful return only means the
            // request was sent.
            _corrade.Self.DeleteClassfied(classifiedUUID);
            // Ends the async iterator with no output, because a successful delete has nothing to
            // report.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
