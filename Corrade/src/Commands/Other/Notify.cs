/*
 * Handles the "notify" command, which lets a group add, set, update, remove, list or purge its
 * notification bindings. The requested notification types are first checked against the types the
 * group is allowed to use. The action then goes to the matching method on the shared notification
 * bindings of the Corrade instance. Only "list" streams results back; the other actions return
 * nothing when they succeed. The class also listens for configuration changes so that its stored
 * configuration stays current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Logging;
using Corrade.Properties;
using LogExtensions = Corrade.Logging.LogExtensions;

namespace Corrade.Commands.Other
{
    public class Notify : Command
    {
        /// <summary>
        /// Not readonly because the property-changed handler replaces it with the configuration
        /// object that raised the event.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;

        public Notify()
        {
        }

        public Notify(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribes so that the stored configuration follows changes; Dispose detaches the
            // handler from whichever configuration is held at that point.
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

        public override string Name => "notify";

        /// <summary>
        /// Callers need the "notifications" permission to run this command.
        /// </summary>
        public override IEnumerable<string> Permissions =>
            new[]
            {
                "notifications"
            };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Types are validated only when a "type" argument is present; otherwise the
            // unvalidated value is passed to the binding methods as it is.
            if (args.GetAs(
                "type", out CSV type))
            {
                List<string> notificationTypes = new();
                foreach (string t in type)
                {
                    // Each disallowed type is logged on its own, and all of them are collected so
                    // that one error names every rejected type: for types "alert,message" where
                    // only "message" is allowed, the exception carries "alert".
                    if (!group.Notifications.Contains(t))
                    {
                        _log.Warn(new LogMessage(Strings.Group_attempted_to_bind_to_unallowed_notification, group.Name, t));
                        notificationTypes.Add(t);
                    }
                }

                if (notificationTypes.Count != 0)
                    throw new CommandException(Error.NotificationNotAllowed, (string)new CSV(notificationTypes));
            }

            // A missing "tag" argument becomes an empty tag list rather than being left unset.
            if (!args.GetAs(
                "tag", out CSV tags))
                tags = new CSV();
            
            // The success results for URL, action and afterburn are ignored, so a missing argument
            // still reaches the switch with whatever value GetAs assigned.
            args.GetAs("URL", out string url);
            args.GetAs("action", out string action);
            args.GetAs("afterburn", out string afterburn);
            switch (action)
            {
                case "add":
                    await _corrade.NotificationBindings.Add(group.Name, url, type, tags, afterburn);
                    break;
                case "set":
                    await _corrade.NotificationBindings.Set(group.Name, url, type, tags, afterburn);
                    break;
                case "update":
                    await _corrade.NotificationBindings.Update(group.Name, url, type, tags, afterburn);
                    break;
                case "remove":
                    // Remove takes a collection of URLs, so the single URL is wrapped in a
                    // one-element array; afterburn is not used here.
                    await _corrade.NotificationBindings.Remove(group.Name, new[] { url }, type, tags);
                    break;
                case "list":
                    // Streams each matching binding to the caller; the yield break ends the
                    // command so that nothing follows the list.
                    foreach (var result in _corrade.NotificationBindings.ListAll(group.Name, type, tags))
                        yield return result;
                    yield break;
                case "purge":
                    await _corrade.NotificationBindings.Purge(group.Name);
                    break;
                // Any action other than the six handled values fails with an unknown-action error.
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        /// Keeps the stored configuration pointing at the instance that reported the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
