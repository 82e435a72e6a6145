/*
 * Handles four actions picked by the "action" argument: publishing one message to an MQTT broker,
 * registering a subscription, removing one, and listing those of the calling group. Publishing
 * builds MQTT 5.0 client options with the command timeout, connects a fresh MQTTnet client, sends,
 * and disposes it. Subscribing opens no connection itself; it builds an MQTTSubscription tagged
 * with the group name and a UUID, optionally binds a notification URL under that UUID, and adds
 * the record to the shared tracked assemblies, where unsubscribing and listing find it again. A
 * PropertyChanged handler keeps the configuration reference current until Dispose detaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using MQTTnet;
using MQTTnet.Formatter;
using OpenMetaverse;
using OpenMetaverse.Types;
using CorradeConfiguration;
using Corrade.Tracking;

namespace Corrade.Commands.Other
{
    public class MQTT : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        /// <summary>
        /// Not readonly, because Configuration_PropertyChanged replaces it whenever the
        /// configuration raises a change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default and attaches no handler, so Dispose skips the detach
        /// because _configuration is null.
        /// </summary>
        public MQTT()
        {
        }

        public MQTT(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose detaches this handler, so the configuration stops calling into a disposed
            // command.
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

        public override string Name => "MQTT";

        public override IEnumerable<string> Permissions
        {
            get { return new[] { "bridge" }; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // The result of GetAs is ignored, so a value that matches no case below ends in
            // UnknownAction.
            ScriptInputExtensions.GetAs(args, "action", out string action);
            switch (action)
            {
                case "publish":
                    // Publish and unsubscribe yield nothing on success; failures surface as
                    // exceptions.
                    await MQTTPublish(args, millisecondsTimeout);
                    break;
                case "subscribe":
                    yield return
                        (await MQTTSubscribe(group, args, millisecondsTimeout)).ToString();
                    break;
                case "unsubscribe":
                    await MQTTUnsubscribe(group, args, millisecondsTimeout);
                    break;
                case "list":
                    // Output is flat, three strings per subscription (ID, host, topic), so two
                    // subscriptions give six strings that the caller must read in groups of three.
                    foreach (var entity in MQTTListSubscriptions(group))
                    {
                        yield return entity;
                    }

                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Takes the sender as the new configuration; a sender of another type makes the cast
            // throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private IEnumerable<string> MQTTListSubscriptions(CorradeConfiguration.Group group)
        {
            foreach (var subscription in _corrade.TrackedAssemblies.List<MQTTSubscription>())
            {
                // string.Equals with no comparison argument is ordinal, so group names must match
                // exactly, case included.
                if (!string.Equals(subscription.Group, group.Name))
                    continue;
                yield return (string)subscription.ID;
                yield return subscription.Host;
                yield return subscription.Topic;
            }
        }

        private async Task MQTTUnsubscribe(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            if (!ScriptInputExtensions.GetAs(args, "session", out UUID session))
            {
                throw new CommandException(Error.NoSessionSpecified);
            }
            // A session owned by another group reports SessionNotFound, the same as an unknown
            // one, so a caller cannot tell them apart.
            if (!_corrade.TrackedAssemblies.TryGet(session, out MQTTSubscription tracked) ||
                !string.Equals(tracked.Group, group.Name))
            {
                throw new CommandException(Error.SessionNotFound);
            }

            // The URL binding is removed first; if either permission check throws, the tracked
            // subscription is left in place.
            if (ScriptInputExtensions.GetAs(args, "URL", out string url))
            {
                if (!group.Permissions.Contains("notifications"))
                {
                    throw new CommandException(Error.NoCorradePermissions);
                }
                if (!group.Notifications.Contains("MQTT"))
                {
                    throw new CommandException(Error.NotificationNotAllowed);
                }
                // Bindings are keyed by the session string, the same key MQTTSubscribe uses
                // through id.ToString().
                await _corrade.NotificationBindings.Remove(group.Name, new[] { url }, new[] { "MQTT" },
                    new[] { session.ToString() });
            }

            // Removal by session ID only applies to subscriptions owned by the caller's group,
            // as checked above.
            _corrade.TrackedAssemblies.Remove<MQTTSubscription>(session);
        }

        private async Task<UUID> MQTTSubscribe(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            (bool succeeded, UUID groupUUID, Exception exception) = await Grid.Resolvers.GroupNameToUUID(_corrade, group.Name, millisecondsTimeout, _cancellationToken);

            if (!succeeded)
            {
                throw exception;
            }

            // Resolve the destination host.
            if (!ScriptInputExtensions.GetAs(args, "host", out string host))
            {
                throw new CommandException(Error.NoHostProvided);
            }

            // Resolve the destination port.
            if (!ScriptInputExtensions.GetAs(args, "port", out int port))
            {
                // Subscriptions default to 1883, the plain port.
                port = 1883;
            }

            // Resolve the topic.
            if (!ScriptInputExtensions.GetAs(args, "topic", out string topic))
            {
                throw new CommandException(Error.NoTopicProvided);
            }

            // Resolve the quality of service.
            if (!ScriptInputExtensions.GetAs(args, "QoS", out int qoS))
            {
                qoS = 0;
            }

            // Resolve the message type.
            if (!ScriptInputExtensions.GetAs(args, "type", out MQTTMessageType type))
            {
                type = MQTTMessageType.Text;
            }

            // Resolve the username.
            if (!ScriptInputExtensions.GetAs(args, "username", out string username))
            {
                username = string.Empty;
            }

            // Resolve the password.
            if (!ScriptInputExtensions.GetAs(args, "secret", out string password))
            {
                password = string.Empty;
            }

            // Resolve the ID.
            if (!ScriptInputExtensions.GetAs(args, "id", out UUID id))
            {
                // Without a caller ID a random UUID is used, and it is returned to the caller.
                id = UUID.Random();
            }

            // Resolve execute.
            if (!ScriptInputExtensions.GetAs(args, "execute", out bool execute))
            {
                execute = false;
            }

            // Resolve notifications.
            if (!ScriptInputExtensions.GetAs(args, "notifications", out CSV notifications))
            {
                notifications = new CSV();
            }

            // Every requested notification must already be allowed for the group; an empty list
            // passes.
            if (notifications.Any(notification => !group.Notifications.Contains(notification)))
            {
                throw new CommandException(Error.NotificationNotAllowed);
            }
            var subscription = new MQTTSubscription
            {
                ID = id,
                Group = group.Name,
                GroupID = groupUUID,
                Host = host,
                Port = port,
                Topic = topic,
                Username = username,
                Password = password,
                Type = type,
                QoS = qoS,
                Execute = execute,
                Notifications = new Tracking.Notifications(notifications)
            };

            // A URL is optional and needs both the "notifications" permission and MQTT in the
            // group's notifications, the same checks unsubscribe applies.
            if (ScriptInputExtensions.GetAs(args, "URL", out string url))
            {
                if (!group.Permissions.Contains("notifications"))
                {
                    throw new CommandException(Error.NoCorradePermissions);
                }
                if (!group.Notifications.Contains("MQTT"))
                {
                    throw new CommandException(Error.NotificationNotAllowed);
                }

                // The result is ignored, so afterburn is passed on whether or not the argument was
                // given.
                ScriptInputExtensions.GetAs(args, "afterburn", out string afterburn);

                await _corrade.NotificationBindings.Set(group.Name, url, new[] { "MQTT" },
                    new[] { id.ToString() }, afterburn);
            }

            // Tracking happens only after the binding step succeeded, so a failed Set leaves no
            // subscription behind.
            _corrade.TrackedAssemblies.Add(subscription);
            return id;
        }

        /// <summary>
        /// Static: it reads only its arguments and touches no group or tracked state, and it does
        /// not check group permissions itself.
        /// </summary>
        private static async Task MQTTPublish(ScriptInput args, int millisecondsTimeout)
        {
            // The command timeout becomes the client's communication timeout.
            var mqttClientOptionsBuilder = new MqttClientOptionsBuilder()
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithTimeout(TimeSpan.FromMilliseconds(millisecondsTimeout));

            // Resolve the destination host.
            if (!ScriptInputExtensions.GetAs(args, "host", out string host))
            {
                throw new CommandException(Error.NoHostProvided);
            }

            // Resolve the destination port.
            if (!ScriptInputExtensions.GetAs(args, "port", out int port))
            {
                // Publishing defaults to 1883, the plain port, as subscriptions do.
                port = 1883;
            }

            // AddressFamily.Unspecified lets the host resolve to either IPv4 or IPv6.
            mqttClientOptionsBuilder.WithTcpServer(host, port, AddressFamily.Unspecified);

            // Resolve the username.
            if (ScriptInputExtensions.GetAs(args, "username", out string username) &&
                ScriptInputExtensions.GetAs(args, "secret", out string password))
            {
                mqttClientOptionsBuilder.WithCredentials(username, password);
            }

            // Options are built before topic and payload are validated, which is harmless because
            // nothing connects until later.
            var mqttClientOptions = mqttClientOptionsBuilder.Build();

            // Resolve the topic.
            if (!ScriptInputExtensions.GetAs(args, "topic", out string topic))
            {
                throw new CommandException(Error.NoTopicProvided);
            }

            // Resolve the message.
            if (!ScriptInputExtensions.GetAs(args, "payload", out string payload))
            {
                throw new CommandException(Error.NoMessageProvided);
            }

            // Resolve the retain flag.
            if (!ScriptInputExtensions.GetAs(args, "retain", out bool retain))
            {
                retain = false;
            }

            // Resolve the quality of service.
            if (!ScriptInputExtensions.GetAs(args, "QoS", out int qoS))
            {
                qoS = 0;
            }

            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel((MQTTnet.Protocol.MqttQualityOfServiceLevel)qoS)
                .WithRetainFlag(retain)
                .Build();

            try
            {
                // A new client is created for every publish and disposed when the block ends.
                using (var mqttClient = new MqttClientFactory().CreateMqttClient())
                {
                    await mqttClient.ConnectAsync(mqttClientOptions);
                    await mqttClient.PublishAsync(mqttMessage);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether a refused connection, a timeout or a rejected publish,
                // becomes MQTTPublishFailed carrying only the original message text.
                throw new CommandException(Error.MQTTPublishFailed, ex.Message);
            }
        }
    }
}
