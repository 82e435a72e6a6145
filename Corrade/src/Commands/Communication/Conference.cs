/*
 * Runs the "conference" command, which creates a group instant-message conference with resolved
 * avatars, lists the conferences being tracked, or lists the members of one chat session.
 * ExecuteCommand reads the "action" argument and sends control to CreateConference,
 * DetailConference or ListConference, and streams their results as alternating label/value or
 * name/key strings. Creating a conference starts it under a random temporary session ID. It then
 * waits until a matching join event arrives or the timeout ends, and records the new conference in
 * the tracked assemblies, where ListConference later reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Communication;

public class Conference : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    /// <summary>
    /// Not readonly because Configuration_PropertyChanged replaces it with whichever configuration
    /// object raised the change.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public Conference()
    {
    }

    public Conference(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Removed again in Dispose so the configuration does not keep calling into a disposed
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

    public override string Name => "conference";
    public override IEnumerable<string> Permissions => new[] { "talk" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // The GetAs result is ignored, so a missing action matches no case and ends at the
        // UnknownAction exception below.
        args.GetAs("action", out string action);

        switch (action)
        {
            case "create":
                Tracking.Conference conference =
                    await CreateConference(args, millisecondsTimeout, _cancellationToken);
                if (conference is not null)
                {
                    // Output alternates labels and values: "name", the session name, "session",
                    // the session key.
                    yield return "name";
                    yield return conference.Name;
                    yield return "session";
                    yield return conference.SessionID.ToString();
                }

                yield break;
            case "detail":
                foreach (string detail in await DetailConference(args, millisecondsTimeout))
                {
                    yield return detail;
                }

                yield break;
            case "list":
                foreach (string item in ListConference())
                {
                    yield return item;
                }

                yield break;
        }

        // Reached only when no case matched, because every case ends with yield break.
        throw new CommandException(Error.UnknownAction);
    }

    private void Configuration_PropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e) =>
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;

    private List<string> ListConference()
    {
        IEnumerable<Tracking.Conference> Sessions = _corrade.TrackedAssemblies.List<Tracking.Conference>();
        var result = new List<string>();
        foreach (Tracking.Conference session in Sessions)
        {
            // Each conference adds a name then its session key, so two tracked conferences give
            // four strings: name1, id1, name2, id2.
            result.AddRange(new[] { session.Name, session.SessionID.ToString() });
        }

        return result;
    }

    private async Task<List<string>> DetailConference(ScriptInput args,
        int millisecondsTimeout)
    {
        if (!args.GetAs("session", out UUID session))
        {
            throw new CommandException(Error.NoSessionSpecified);
        }

        // Only sessions the client currently holds in GroupChatSessions can be detailed, whatever
        // is tracked.
        if (!_corrade.Self.GroupChatSessions.TryGetValue(session, out List<ChatSessionMember> members))
        {
            throw new CommandException(Error.SessionNotFound);
        }

        var result = new List<string>();
        foreach (ChatSessionMember member in members)
        {
            (bool success, string participantName) = await Grid.Resolvers.AgentUUIDToName(
                _corrade, member.AvatarKey,
                millisecondsTimeout,
                _cancellationToken);
            // Members whose names cannot be resolved within the timeout are skipped, so the result
            // can hold fewer pairs than the session has members.
            if (!success)
            {
                continue;
            }

            result.AddRange(new[] { participantName, member.AvatarKey.ToString() });
        }

        return result;
    }

    private async Task<Tracking.Conference> CreateConference(ScriptInput args, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        (List<ResolvedAgent> participants, HashSet<string> missingAgents) =
            await Grid.Helpers.ResolveAvatarList(args, _corrade, millisecondsTimeout, _cancellationToken);
        // An empty resolved list stops here, before any session is requested.
        if (!participants.Any())
        {
            throw new CommandException(Error.NoAvatarsFound);
        }

        // Create a tmp session id.
        UUID tmpSessionUUID = UUID.Random();

        // Wait for session init response.
        var taskCompletionSource = new TaskCompletionSource<bool>();

        Tracking.Conference conference = null;

        // Configure timeout for the start im call.
        Task.Delay(millisecondsTimeout, cancellationToken).ContinueWith(task =>
            taskCompletionSource.TrySetResult(false), CancellationToken.None);

        // Responses for other sessions are ignored by comparing the temporary ID given to
        // StartIMConference.
        void ImConferenceStartedEvent(object s, GroupChatJoinedEventArgs e)
        {
            if (!e.TmpSessionID.Equals(tmpSessionUUID))
            {
                return;
            }

            conference = new Tracking.Conference { SessionID = e.SessionID, Name = e.SessionName };
            // TrySetResult lets whichever comes first, this reply or the timeout, decide the
            // outcome while the later one has no effect.
            taskCompletionSource.TrySetResult(e.Success);
        }

        // Subscribed before the start call so that a reply arriving immediately is not missed.
        _corrade.Self.GroupChatJoined += ImConferenceStartedEvent;

        // Start the conference.
        await _corrade.Self.StartIMConference(participants.Select(participant => participant.AgentID).ToList(),
            tmpSessionUUID, cancellationToken);

        // Wait for the initial group response that the session has been established.
        bool joined = await taskCompletionSource.Task;

        // False comes from a timeout, a cancellation, or a join reply whose Success flag was
        // false. In that last case the conference object was built but is not tracked.
        if (!joined)
        {
            // Unsubscribe from event.
            _corrade.Self.GroupChatJoined -= ImConferenceStartedEvent;
            throw new CommandException(Error.TimeoutStartingConference);
        }

        // Unsubscribe from group conference set up.
        _corrade.Self.GroupChatJoined -= ImConferenceStartedEvent;

        // Track new session.
        _corrade.TrackedAssemblies.Add(conference);

        return conference;
    }
}
