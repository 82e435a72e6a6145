/*
 * Starts a grid directory search of the kind named by the "type" argument and yields the query
 * identifier returned by the directory manager as a string. ExecuteCommand reads name, index and
 * type, then dispatches to one of six search helpers and throws for any other type. The land
 * search reads its own arguments and may be throttled. The constructor subscribes to configuration
 * changes and Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.GridCommands;

/// <summary>
/// Performs a directory query.
/// </summary>
public class DirectoryQuery : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public DirectoryQuery()
    {
    }

    public DirectoryQuery(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The parameterless constructor skips this and leaves _configuration null, which is why
        // Dispose checks for null before unsubscribing.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "directoryquery";

    public override IEnumerable<string> Permissions => ["directory"];

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Execute is a local async iterator, so arguments are parsed and the request is made only when
    /// the caller enumerates the result; an unknown type therefore throws during enumeration, not
    /// at this call.
    /// </summary>
    protected override IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Perform the execution of the command.
        async IAsyncEnumerable<string> Execute()
        {
            // Parse arguments.
            args.GetAs("name", out string name);
            // GetAs return values are ignored here, so a missing name or index is not rejected
            // before the search starts.
            args.GetAs("index", out int index);
            args.GetAs("type", out string type);

            // Make the request.
            var queryID = type switch
            {
                "classified" => SearchClassified(name),
                "event" => SearchEvent(name, index),
                "group" => SearchGroup(name, index),
                "land" => SearchLand(args, millisecondsTimeout),
                "people" => SearchPeople(name, index),
                "place" => SearchPlace(name, index),
                _ => throw new CommandException(Error.UnknownDirectorySearchType)
            };
            yield return (string)queryID;
        }

        return Execute();
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the object that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private OpenMetaverse.UUID SearchPlace(string name, int index)
    {
        return _corrade.Directory.StartDirPlacesSearch(name, index);
    }

    private OpenMetaverse.UUID SearchPeople(string name, int index)
    {
        return _corrade.Directory.StartPeopleSearch(name, index);
    }

    private OpenMetaverse.UUID SearchLand(ScriptInput args, int millisecondsTimeout)
    {
        // The throttle is consulted only on Second Life; other grids never get SearchThrottled.
        if (global::Corrade.Grid.Helpers.IsSecondLife(_corrade) && _corrade.ThrottleLandSearch.IsThrottled)
            throw new CommandException(Error.SearchThrottled);
        if (!args.GetAs("page", out uint page))
            throw new CommandException(Error.NoPageProvided);
        if (!args.GetAs("flags", out OpenMetaverse.DirectoryManager.DirFindFlags flags))
            flags = OpenMetaverse.DirectoryManager.DirFindFlags.SortAsc;
        if (!args.GetAs("search", out OpenMetaverse.DirectoryManager.SearchTypeFlags type))
            type = unchecked((OpenMetaverse.DirectoryManager.SearchTypeFlags)~0);
        // Defaults are no price ceiling (int.MaxValue) and a minimum area of 0.
        if (!args.GetAs("price", out int price))
            price = int.MaxValue;
        if (!args.GetAs("area", out int area))
            area = 0;
        // Result offset from page: page 0 gives 0, page 1 gives 101, page 2 gives 201.
        return _corrade.Directory.StartLandSearch(
            flags,
            type,
            price,
            area,
            (int)(page == 0 ? page * 100 : page * 100 + 1));
    }

    private OpenMetaverse.UUID SearchGroup(string name, int index)
    {
        return _corrade.Directory.StartGroupSearch(name, index);
    }

    private OpenMetaverse.UUID SearchEvent(string name, int index)
    {
        // The index is converted to uint for this call only.
        return _corrade.Directory.StartEventsSearch(name, (uint)index);
    }

    private OpenMetaverse.UUID SearchClassified(string name)
    {
        // Classified search takes no index, so the index argument has no effect for this type.
        return _corrade.Directory.StartClassifiedSearch(name);
    }
}
