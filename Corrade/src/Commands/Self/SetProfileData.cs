/*
 * Reads the agent's own profile and interests from the grid, overlays the fields given in the
 * "data" CSV, and sends both back as the new profile. ExecuteCommand binds two reply handlers,
 * requests the properties, and waits on one completion source per reply type, keyed by event-args
 * type. A shared timer fails any source that is still pending. The handlers store the received
 * values in _avatarProperties and _avatarInterests, which the merge step then reads, so the update
 * only goes ahead once both replies have arrived. Handlers are unbound in a finally block and
 * again in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Self;

public class SetProfileData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private Avatar.Interests _avatarInterests;
    private Avatar.AvatarProperties _avatarProperties;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;
    /// <summary>
    /// Recreated on each execution. A handler looks up its source here by event-args type and sets
    /// nothing if the key is missing.
    /// </summary>
    private Dictionary<Type, TaskCompletionSource<bool>> _taskCompletionSources;

    /// <summary>
    /// Leaves _corrade null, which BindHandlers and UnbindHandlers check before touching events.
    /// </summary>
    public SetProfileData()
    {
    }

    public SetProfileData(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken
    ) : base(corrade, configuration, log, cancellationToken)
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

        UnbindHandlers();
        base.Dispose(disposing);
    }

    public override string Name => "setprofiledata";

    public override IEnumerable<string> Permissions =>
    [
        "grooming"
    ];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // When the "data" argument is missing, the CSV is empty, so the fetched profile is written
        // back unchanged.
        if (!args.GetAs(
                "data",
                out CSV commaSeparatedValues))
            commaSeparatedValues = new CSV();
        _taskCompletionSources = new Dictionary<Type, TaskCompletionSource<bool>>
        {
            {typeof(AvatarPropertiesReplyEventArgs), new TaskCompletionSource<bool>()},
            {typeof(AvatarInterestsReplyEventArgs), new TaskCompletionSource<bool>()}
        };

        BindHandlers();
        try
        {
            // On timeout or cancellation, every pending source becomes false. Sources already set
            // to true by a reply keep that value, because TrySetResult does not overwrite.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
            {
                foreach (var source in _taskCompletionSources.Values)
                    source.TrySetResult(false);
            }, CancellationToken.None);

            _corrade.Avatars.RequestAvatarProperties(_corrade.Self.AgentID);
            // Both sources must hold true. If either reply did not arrive in time, the command
            // fails before any update is sent.
            if ((await Task.WhenAll(_taskCompletionSources.Values.Select(source => source.Task))).Any(source => !source))
                throw new CommandException(Error.TimeoutGettingProfile);
        }
        finally
        {
            // Runs on success, failure and timeout alike, so replies that arrive after this point
            // no longer change the stored fields.
            UnbindHandlers();
        }

        // The CSV is applied over the fetched properties, so any field it does not name keeps its
        // current value.
        _avatarProperties =
            ScriptSerializer.ObjectFromCSV(_avatarProperties, commaSeparatedValues);
        if (_corrade.IsSecondLife())
        {
            // These limits apply only on Second Life and are checked after the merge. For example,
            // a 511-character AboutText from the CSV is rejected before anything is sent.
            if (_avatarProperties.AboutText.Length > 510)
                throw new CommandException(Error.SecondLifeTextTooLarge);
            if (_avatarProperties.FirstLifeText.Length > 253)
                throw new CommandException(Error.FirstLifeTextTooLarge);
        }

        _avatarInterests =
            ScriptSerializer.ObjectFromCSV(_avatarInterests, commaSeparatedValues);
        // Both updates are sent only after the checks pass. A rejected text therefore leaves the
        // profile and the interests untouched.
        _corrade.Self.UpdateProfile(_avatarProperties);
        _corrade.Self.UpdateInterests(_avatarInterests);

        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private void AvatarPropertiesReplyEventHandler(object sender, AvatarPropertiesReplyEventArgs e)
    {
        // Replies about any other avatar are ignored, so only the agent's own profile is stored.
        if (e.AvatarID != _corrade.Self.AgentID)
            return;

        _avatarProperties = e.Properties;

        if (_taskCompletionSources.TryGetValue(typeof(AvatarPropertiesReplyEventArgs), out var source))
            source.TrySetResult(true);
    }

    private void AvatarInterestsReplyEventHandler(object sender, AvatarInterestsReplyEventArgs e)
    {
        // Same filter as for properties, so only the agent's own interests complete the wait.
        if (e.AvatarID != _corrade.Self.AgentID)
            return;

        _avatarInterests = e.Interests;

        if (_taskCompletionSources.TryGetValue(typeof(AvatarInterestsReplyEventArgs), out var source))
            source.TrySetResult(true);
    }

    private void UnbindHandlers()
    {
        if (_corrade is null)
            return;

        _corrade.Avatars.AvatarInterestsReply -= AvatarInterestsReplyEventHandler;
        _corrade.Avatars.AvatarPropertiesReply -= AvatarPropertiesReplyEventHandler;
    }

    private void BindHandlers()
    {
        if (_corrade is null)
            return;

        _corrade.Avatars.AvatarInterestsReply += AvatarInterestsReplyEventHandler;
        _corrade.Avatars.AvatarPropertiesReply += AvatarPropertiesReplyEventHandler;
    }
}
