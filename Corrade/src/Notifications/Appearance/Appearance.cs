/*
 * Turns an avatar appearance event into a notification. It resolves the avatar's UUID to a name,
 * splits the name into first and last parts, and raises NotificationData with the ID, the names,
 * the appearance and COF versions, the region name and the hover value. If either resolution step
 * fails, it logs an error and returns without raising anything. The configuration tracking and
 * Dispose follow the same pattern as Animation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;
using Log = Corrade.Logging.Log;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Notifications.Appearance
{
    public sealed class Appearance : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Appearance()
        {
        }

        public Appearance(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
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
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "appearance";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var appearance = (AvatarAppearanceEventArgs) args[0];

            // The lookup is bounded by the shared services timeout and honours the cancellation
            // token given at construction.
            var (success, data) =
                await Grid.Resolvers.AgentUUIDToName(_corrade, appearance.AvatarID, Constants.Corrade.servicesTimeout, _cancellationToken);

            if (!success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_agent_ID));
                return;
            }

            // When the resolved name cannot be split into first and last parts, the unsplit name
            // is logged with the error.
            if (!Grid.Helpers.TryGetFullName(data, out (string FirstName, string LastName) full_name))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, data));
                return;
            }

            // The versions are converted to strings, but the avatar ID and the hover value keep
            // their own types, so converting them is left to whoever reads the dictionary.
            var data_dictionary = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "id", appearance.AvatarID
                },
                {
                    "firstname", full_name.FirstName
                },
                {
                    "lastname", full_name.LastName
                },
                {
                    "version", appearance.AppearanceVersion.ToString()
                },
                {
                    "COF", appearance.COFVersion.ToString()
                },
                {
                    "region", appearance.Simulator.Name
                },
                {
                    "hover", appearance.AppearanceHover
                }
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data_dictionary));
        }

        /// <summary>
        /// The sender replaces the stored configuration; the property that changed is ignored.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
