// Part of the stand-in for the OpenMetaverse library: the scripts of the stand-in grid: their text
// in the asset store, whether each runs inside its object, resets, and the grid's compile, a plain
// check of the text (balanced brackets outside strings and comments, and a default state).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class ScriptRunningReplyEventArgs(UUID objectID, UUID scriptID, bool isMono, bool isRunning)
        : EventArgs
    {
        public UUID ObjectID { get; } = objectID;
        public UUID ScriptID { get; } = scriptID;
        public bool IsMono { get; } = isMono;
        public bool IsRunning { get; } = isRunning;
    }

    public partial class InventoryManager
    {
        public event EventHandler<ScriptRunningReplyEventArgs> ScriptRunningReply;

        /// <summary>
        /// A script inside an object, when the agent may change the object.
        /// </summary>
        private WorldInventory TaskScript(UUID objectID, UUID scriptID)
        {
            var (_, worldObject) = World.FindObject(objectID);
            if (worldObject is null || !worldObject.CanModify(World, Agent.Key)) return null;
            return worldObject.Inventory.FirstOrDefault(entry =>
                entry.Key == scriptID && entry.Type is AssetType.LSLText or AssetType.LSLBytecode);
        }

        public void RequestGetScriptRunning(UUID objectID, UUID scriptID)
        {
            Reply(() =>
            {
                if (TaskScript(objectID, scriptID) is { } script)
                    ScriptRunningReply?.Invoke(this,
                        new ScriptRunningReplyEventArgs(objectID, scriptID, script.Mono, script.Running));
            });
        }

        /// <summary>
        /// Starts or stops a script; only a script that compiled runs.
        /// </summary>
        public void RequestSetScriptRunning(UUID objectID, UUID scriptID, bool running)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (TaskScript(objectID, scriptID) is { } script)
                    script.Running = running && script.Compiled;
        }

        /// <summary>
        /// Resets a script to its start; a running script goes on running.
        /// </summary>
        public void RequestScriptReset(Simulator simulator, UUID objectID, UUID scriptID)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (TaskScript(objectID, scriptID) is { } script)
                    ++script.Resets;
        }

        /// <summary>
        /// Stores new text for a script of the agent's inventory and compiles it.
        /// </summary>
        public void RequestUpdateScriptAgentInventory(byte[] data, UUID itemID, bool mono,
            Action<bool, string, bool, List<string>, UUID, UUID> callback)
        {
            Reply(() =>
            {
                var script = Agent.Inventory.FirstOrDefault(entry => entry.Key == itemID && entry.Type == AssetType.LSLText);
                Upload(script, data, mono, callback, itemID);
            });
        }

        /// <summary>
        /// Stores new text for a script inside an object that the agent may change, compiles it and
        /// sets it running as asked, if it compiled.
        /// </summary>
        public void RequestUpdateScriptTask(byte[] data, UUID itemID, UUID taskID, bool mono, bool running,
            Action<bool, string, bool, List<string>, UUID, UUID> callback)
        {
            Reply(() =>
            {
                var script = TaskScript(taskID, itemID);
                Upload(script, data, mono, callback, itemID);
                if (script is not null) script.Running = running && script.Compiled;
            });
        }

        private void Upload(WorldInventory script, byte[] data, bool mono,
            Action<bool, string, bool, List<string>, UUID, UUID> callback, UUID itemID)
        {
            if (script is null || data is null)
            {
                callback(false, "failed", false, null, itemID, UUID.Zero);
                return;
            }

            var messages = World.Compile(Encoding.UTF8.GetString(data));
            var asset = World.StoreAsset(AssetType.LSLText, data);
            script.Asset = asset.ToString();
            script.Mono = mono;
            script.Compiled = messages.Count == 0;
            callback(true, "complete", script.Compiled, messages, itemID, asset);
        }
    }

    public partial class AssetManager
    {
        /// <summary>
        /// Downloads the asset of an item inside an object that the agent may change.
        /// </summary>
        public void RequestInventoryAsset(UUID assetID, UUID itemID, UUID taskID, UUID ownerID, AssetType type,
            bool priority, Action<bool, byte[]> callback)
        {
            Reply(() =>
            {
                var (_, worldObject) = World.FindObject(taskID);
                var item = worldObject is not null && worldObject.CanModify(World, Agent.Key)
                    ? worldObject.Inventory.FirstOrDefault(entry => entry.Key == itemID && entry.Type == type)
                    : null;
                var asset = item?.Asset is null ? null : World.FindAsset(UUID.Parse(item.Asset));
                callback(asset is not null, asset?.Bytes);
            });
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldInventory
    {
        public bool Running { get; set; }
        public bool Mono { get; set; } = true;
        public bool Compiled { get; set; } = true;

        /// <summary>
        /// How many times the script was reset.
        /// </summary>
        [JsonIgnore]
        public int Resets { get; set; }
    }

    public partial class World
    {
        private static readonly Regex Hidden = new(@"//[^\n]*|/\*.*?\*/|""(\\.|[^""\\])*""", RegexOptions.Singleline);
        private static readonly Regex DefaultState = new(@"(?<![\w.])default\s*\{");

        /// <summary>
        /// The grid's compile: the messages for brackets that do not pair up and for a missing
        /// default state, by line and column from zero; none when the text compiles.
        /// </summary>
        public static List<string> Compile(string source)
        {
            // Comments and strings keep their length but lose their brackets.
            var code = Hidden.Replace(source ?? string.Empty,
                match => Regex.Replace(match.Value, "[^\n]", " "));
            var messages = new List<string>();
            var open = new Stack<(char Bracket, int Line, int Column)>();
            int line = 0, column = 0;
            foreach (var character in code)
            {
                switch (character)
                {
                    case '{' or '(' or '[':
                        open.Push((character, line, column));
                        break;
                    case '}' or ')' or ']':
                        if (open.Count == 0 || "{([".IndexOf(open.Pop().Bracket) != "})]".IndexOf(character))
                            messages.Add($"({line}, {column}) : ERROR : Syntax error");
                        break;
                }

                if (character == '\n')
                {
                    ++line;
                    column = 0;
                }
                else ++column;
            }

            messages.AddRange(open.Reverse().Select(bracket =>
                $"({bracket.Line}, {bracket.Column}) : ERROR : '{bracket.Bracket}' is never closed"));
            if (!DefaultState.IsMatch(code)) messages.Add($"({line}, {column}) : ERROR : No default state");
            return messages;
        }
    }
}
