/*
 * Resolves slash-separated inventory paths, with the "type" argument choosing how. "UUID" returns
 * the single path of one inventory node, and "pattern" compiles a regular expression and walks the
 * inventory tree depth-first, yielding the path of every node whose name matches. A pattern search
 * starts at a "path" folder when one resolves, and otherwise searches the agent's inventory root
 * and then the library root. During the walk, nodes flagged NeedsUpdate trigger a folder contents
 * request or an item fetch. A PropertyChanged handler keeps the stored configuration current until
 * Dispose unsubscribes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = OpenMetaverse.Group;

namespace Corrade.Commands.Inventory;

public class GetInventoryPath : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public GetInventoryPath()
    {
    }

    public GetInventoryPath(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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

    public override string Name => "getinventorypath";

    public override IEnumerable<string> Permissions => new[] { "inventory" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // The type is required, and any value other than "UUID" or "pattern" fails with
        // UnknownType.
        if (!args.GetAs("type",
                out string type))
            throw new CommandException(Error.NoTypeProvided);

        switch (type)
        {
            case "UUID":
                yield return GetUUID(args, millisecondsTimeout);
                break;

            case "pattern":
                foreach (var o in GetPattern(args, millisecondsTimeout))
                    yield return o;

                break;

            default:
                throw new CommandException(Error.UnknownType);
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private IEnumerable<string> GetPattern(ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("pattern", out string pattern))
            throw new CommandException(Error.NoTypeProvided);

        // A missing options argument falls back to RegexOptions.Compiled alone.
        if (!args.GetAs("options", out RegexOptions regexOptions))
            regexOptions = RegexOptions.Compiled;

        Regex searchExpression;
        try
        {
            // A timeout of zero or less disables the match timeout. A bad pattern or an invalid
            // options combination throws here and is reported as CouldNotCompileRegularExpression.
            searchExpression = new Regex(pattern, regexOptions,
                millisecondsTimeout > 0
                    ? TimeSpan.FromMilliseconds(millisecondsTimeout)
                    : Regex.InfiniteMatchTimeout);
        }
        catch (Exception)
        {
            throw new CommandException(Error.CouldNotCompileRegularExpression);
        }

        // A resolved "path" folder restricts the search to that subtree. Without one, both the
        // agent root and the library root are searched, in that order.
        if (args.GetAs(
                _corrade, "path", millisecondsTimeout,
                out InventoryFolder folder,
                out _))
        {
            var node = _corrade.Inventory.Store.GetNodeFor(folder.UUID);
            if (node is null)
            {
                _log.Error(new LogMessage(global::Corrade.Properties.Strings
                    .Could_not_get_node_for_parent_folder));

                throw new CommandException(Error.FolderNotFound);
            }

            // Each name is prepended, so the list holds the sequence from GetInventoryPath in
            // reverse order.
            var inventoryPath = new LinkedList<string>();
            foreach (var inventoryBase in node.GetInventoryPath(_corrade))
                inventoryPath.AddFirst(inventoryBase.Data.Name);

            // The walk appends the name of every node it visits, including the start node, so the
            // final entry is dropped from the prefix first.
            inventoryPath.RemoveLast();
            foreach (var resolvedPath in FindInventoryPath(_corrade, node, searchExpression, inventoryPath,
                         millisecondsTimeout))
                yield return string.Join("/", resolvedPath.path);
        }
        else
        {
            foreach (var resolvedPath in FindInventoryPath(_corrade, _corrade.Inventory.Store.RootNode,
                         searchExpression, new LinkedList<string>(), millisecondsTimeout))
                yield return string.Join("/", resolvedPath.path);

            foreach (var resolvedPath in FindInventoryPath(_corrade, _corrade.Inventory.Store.LibraryRootNode,
                         searchExpression, new LinkedList<string>(), millisecondsTimeout))
                yield return string.Join("/", resolvedPath.path);
        }
    }

    private string GetUUID(ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("UUID",
                out UUID UUID))
            throw new CommandException(Error.NoItemSpecified);
        // An unknown UUID fails with InventoryItemNotFound. Names in this path are joined without
        // escaping any slashes they contain.
        var node = _corrade.Inventory.Store.GetNodeFor(UUID);
        if (node is null)
            throw new CommandException(Error.InventoryItemNotFound);

        var inventoryPath = new LinkedList<string>();
        foreach (var inventoryBase in node.GetInventoryPath(_corrade))
            inventoryPath.AddFirst(inventoryBase.Data.Name);

        return string.Join("/", inventoryPath);
    }

    /// <summary>
    /// Recursive depth-first search that yields each matching node with its path. Only a matched
    /// node's own name has "/" escaped as "\/"; ancestors reach the path unescaped. For example, a
    /// folder "A/B" holding item "x" matched by "x" gives the segments "A/B" and "x", which join to
    /// "A/B/x".
    /// </summary>
    private static IEnumerable<(InventoryBase item, LinkedList<string> path)> FindInventoryPath(GridClient client,
        InventoryNode root, Regex searchExpression, IEnumerable<string> prefix, int millisecondsTimeout)
    {
        if (root is null || root.Data is null)
            yield break;

        // For a node flagged NeedsUpdate, a folder has its contents requested with the command
        // timeout and any other item is fetched. The walk then goes on with whatever root.Nodes
        // holds.
        if (root.NeedsUpdate)
            switch (client.Inventory.Store[root.Data.UUID])
            {
                case InventoryFolder:
                    client.Inventory.FolderContents(
                        root.Data.UUID,
                        client.Self.AgentID,
                        true,
                        true,
                        InventorySortOrder.ByDate,
                        millisecondsTimeout);
                    break;

                default:
                    client.Inventory.RequestFetchInventory(root.Data.UUID, client.Self.AgentID);
                    break;
            }

        // A node with an empty name ends its branch: it is neither matched nor descended into.
        if (string.IsNullOrEmpty(root.Data.Name))
            yield break;

        // The prefix is turned into an array once, so both new lists below can be built from it.
        var nameSpan = prefix as string[] ?? prefix.ToArray();
        if (searchExpression.IsMatch(root.Data.Name))
        {
            var name = root.Data.Name.Replace("/",
                @"\/", StringComparison.OrdinalIgnoreCase);
            yield return (client.Inventory.Store[root.Data.UUID],
                new LinkedList<string>([..nameSpan, name]));
        }

        // Children inherit this node's unescaped name as their prefix, whether or not this node
        // matched.
        var path = new LinkedList<string>([..nameSpan, root.Data.Name]);
        foreach (var r in root.Nodes.Values.SelectMany(nodes =>
                     FindInventoryPath(client, nodes, searchExpression, path, millisecondsTimeout)))
            yield return r;
    }
}
