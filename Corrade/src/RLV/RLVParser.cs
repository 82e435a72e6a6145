using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Corrade.Structures;
using System.Globalization;
using System.Linq;
using Corrade.Logging;

namespace Corrade.RLV
{
    // Class to parse RLV commands
    public class RLVParser : IDisposable
    {
        private readonly Corrade _corrade;
        private readonly global::Corrade.Logging.Log _log;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        public event EventHandler<BehaviourManifestingEventArgs>? OnBehaviourManifesting;

        public RLVParser(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public void Dispose()
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
        }

        private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Adopts the instance that raised the change, so later blacklist checks in Parse read
            // the current configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        // Method to break the RLV message into behaviours, arguments and params
        public static IEnumerable<string> RLVToString(string? message)
        {
            // Return if there is no message to process
            if (string.IsNullOrEmpty(message))
            {
                yield break;
            }

            // Split the comma delimited message into separate commands
            var commands = message.Split(',');

            // Get the first command
            var firstCommand = commands.First();

            // Filter the rest
            commands = [.. commands.Where(o => !o.Equals(firstCommand))];

            // Combine them back together
            message = string.Join(",", commands);

            // Match the behaviours
            var match = Constants.RLV.RLVRegEx.Match(firstCommand);

            // If we have a match
            if (match.Success)
            {
                // Each matching command yields three strings, always in this order: behaviour,
                // option, param, all lowercased. A command that does not match yields nothing, but
                // the rest is still parsed.
                yield return match.Groups["behaviour"].ToString().ToLowerInvariant();
                yield return match.Groups["option"].ToString().ToLowerInvariant();
                yield return match.Groups["param"].ToString().ToLowerInvariant();
            }

            // Parse anything else
            foreach (var command in RLVToString(message))
            {
                // The remainder excludes every copy equal to the first command, so "a=n,b=n,a=n"
                // yields a, then b. Each command adds one level of recursion.
                yield return command;
            }
        }

        // Method to process RLV messages asynchronously
        public async Task Execute(string message, OpenMetaverse.UUID senderID)
        {
            // Parse is lazy, so add and rem commands take effect as enumeration reaches them,
            // between manifestations of earlier rules. Only rules with other params arrive here.
            foreach (var rule in Parse(message, senderID))
            {
                try
                {
                    // The started and stopped events always come in pairs, because the stopped
                    // event is raised in finally even when manifesting throws.
                    OnBehaviourManifesting?.Invoke(this, new BehaviourStartedManifestingEventArgs(rule.Behaviour));
                    await _corrade.BehaviourAssemblies.Manifest(rule.Behaviour, message, rule, senderID);
                }
                catch (Exception ex)
                {
                    _log.Error(new global::Corrade.Logging.LogMessage([global::Corrade.Properties.Strings.Failed_to_manifest_RLV_behaviour, rule.Behaviour, ex.Message]), ex);
                    // Returning abandons the iterator, so no later command in the message is
                    // parsed, stored or removed.
                    return;
                }
                finally
                {
                    OnBehaviourManifesting?.Invoke(this, new BehaviourStoppedManifestingEventArgs(rule.Behaviour));
                }
            }
        }

        // Method to parse RLV messages
        private IEnumerable<RLVRule> Parse(string message, OpenMetaverse.UUID senderID)
        {
            // Return if there is no message to Parse
            if (string.IsNullOrEmpty(message))
            {
                yield break;
            }

            // Split the comma delimited message into separate commands
            var commands = message.Split(',');

            // Get the first command
            var firstCommand = commands.First();

            // Filter the rest
            commands = [.. commands.Where(o => !o.Equals(firstCommand))];

            // Combine them back together
            message = string.Join(",", commands);

            // Match the behaviours
            var match = Constants.RLV.RLVRegEx.Match(firstCommand);

            // If we have a match
            if (match.Success)
            {
                // Both the option and the param are lowercased. The sender becomes the rule's
                // owner, so one object never alters another object's rules.
                var rlvRule = new RLVRule
                {
                    Behaviour = match.Groups["behaviour"].ToString().ToLowerInvariant(),
                    Option = match.Groups["option"].ToString().ToLowerInvariant(),
                    Param = match.Groups["param"].ToString().ToLowerInvariant(),
                    ObjectUUID = senderID
                };

                // Check for blacklisted behaviours
                if (!_configuration.RLV.Blacklist.Behaviour.Contains(rlvRule.Behaviour))
                {
                    // Only behaviours that are not blacklisted reach this point. A blacklisted
                    // command is skipped entirely and parsing moves on.
                    switch (rlvRule.Param)
                    {
                        // Remove the rule, or all options of the behaviour if option is empty
                        case "y":
                        case "rem":
                            // The bag is rebuilt and the field replaced, because ConcurrentBag
                            // cannot remove a chosen item. Matching is case-insensitive and
                            // limited to this sender.
                            _corrade.RLVRules = string.IsNullOrEmpty(rlvRule.Option)
                                ? new ConcurrentBag<RLVRule>(_corrade.RLVRules.Where(rule =>
                                    !string.Equals(rule.Behaviour, rlvRule.Behaviour, StringComparison.OrdinalIgnoreCase) ||
                                    (rule.ObjectUUID != rlvRule.ObjectUUID)))
                                : new ConcurrentBag<RLVRule>(_corrade.RLVRules.Where(rule =>
                                    !string.Equals(rule.Behaviour, rlvRule.Behaviour, StringComparison.OrdinalIgnoreCase) ||
                                    (rule.ObjectUUID != rlvRule.ObjectUUID) ||
                                    !string.Equals(rule.Option, rlvRule.Option, StringComparison.OrdinalIgnoreCase)));
                            // Notifications are sent after the store is updated. They go to every
                            // stored notify rule, whichever object set it.
                            Task.WhenAll(_corrade.RLVRules
                            .Where(rule => string.Equals(rule.Behaviour, "notify"))
                            .Select(rule => Notify(rlvRule, rule)));
                            break;
                        // Replace any existing identical rule with the new one
                        case "n":
                        case "add":
                            // Identity is behaviour plus option plus sender, so one object holds
                            // at most one copy. The same rule from another object is kept.
                            _corrade.RLVRules = new ConcurrentBag<RLVRule>(_corrade.RLVRules.Where(rule =>
                                !string.Equals(rule.Behaviour, rlvRule.Behaviour, StringComparison.OrdinalIgnoreCase) ||
                                !string.Equals(rule.Option, rlvRule.Option, StringComparison.OrdinalIgnoreCase) ||
                                (rule.ObjectUUID != rlvRule.ObjectUUID)))
                            {
                                rlvRule
                            };
                            Task.WhenAll(_corrade.RLVRules
                            .Where(rule => string.Equals(rule.Behaviour, "notify"))
                            .Select(rule => Notify(rlvRule, rule)));
                            break;

                        default:
                            // Any other param, such as a channel number, is not stored. It goes
                            // back to the caller to be manifested.
                            yield return rlvRule;
                            break;
                    }
                }
            }

            // Parse anything else
            foreach (var parsed in Parse(message, senderID))
            {

                yield return parsed;
            }
        }

        /// <summary>
        /// Notifies all bound objects about a RLV behaviour event.
        /// </summary>
        private async Task Notify(RLVRule rlvRule, RLVRule rule)
        {
            // Parse the RLV specification.
            var ruleOption = rule.Option.Split(';');
            // Don't do anything if parameters are not there.
            if (ruleOption.Length.Equals(0))
            {
                return;
            }
            // Don't do anything if the chat channel is not well-formed.
            if (!Int32.TryParse(ruleOption[0], NumberStyles.Integer, OpenMetaverse.Types.Utils.EnUsCulture, out var notifyChannel) ||
                (notifyChannel < 1))
            {
                // The notify option reads "channel;filter". The channel must parse as an integer
                // of 1 or more, so "0;sit" or "abc" sends nothing.
                return;
            }
            // If there was a filter set, then only report if it matches.
            var ruleFilter = ruleOption.ElementAtOrDefault(1);
            // The filter is a substring test on the behaviour: the option "2222;tp" reports
            // "tplure" but not "sit".
            if (!string.IsNullOrEmpty(ruleFilter) && !rlvRule.Behaviour.Contains(ruleOption[1]))
            {
                return;
            }
            // Report the behaviour to the clients on the channel.
            var notifyOption = string.IsNullOrEmpty(rlvRule.Option) ? string.Empty : ":" + rlvRule.Option;
            var notifyParam = rlvRule.Param is "y" or "rem" ? "y" : "n";
            _corrade.Self.Chat($"/{rlvRule.Behaviour}{notifyOption}={notifyParam}", notifyChannel, OpenMetaverse.ChatType.Normal);
        }
    }
}
