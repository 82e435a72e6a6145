// Part of the stand-in for the OpenMetaverse library: the grid-side happenings the grid tells
// agents of: an alert ("alert": message, optional agent, else every agent logged in), an avatar
// changing its display name ("displayname": agent, name) and an object playing a sound ("sound":
// object, sound, gain, kind=trigger|attached|gain, optional flags).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        /// <summary>
        /// The clients logged in to the grid.
        /// </summary>
        internal IEnumerable<GridClient> Clients =>
            _clients.Keys.Select(key => TryGetClient(key, out var client) ? client : null).Where(c => c is not null);
    }

    internal static class GridHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["alert"] = Alert;
            StandInGrid.Happenings["displayname"] = DisplayName;
            StandInGrid.Happenings["sound"] = Sound;
        }

        private static string Alert(StandInGrid grid, IDictionary<string, string> form)
        {
            if (!form.TryGetValue("message", out var message)) throw new ArgumentException("No message given.");
            var clients = form.ContainsKey("agent")
                ? grid.TryGetClient(grid.AgentOf(form, "agent").Key, out var client) ? [client] : []
                : grid.Clients.ToList();
            foreach (var each in clients) each.Self.Alert(message);
            return clients.Count.ToString();
        }

        /// <summary>
        /// An empty name goes back to the default; every agent logged in hears of it.
        /// </summary>
        private static string DisplayName(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            var old = grid.World.DisplayName(agent).DisplayName;
            agent.DisplayName = form.TryGetValue("name", out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;
            foreach (var client in grid.Clients) client.Avatars.DisplayNameChanged(old, agent);
            return grid.World.DisplayName(agent).DisplayName;
        }

        /// <summary>
        /// The agents in the object's region hear it.
        /// </summary>
        private static string Sound(StandInGrid grid, IDictionary<string, string> form)
        {
            if (!form.TryGetValue("object", out var id) || !UUID.TryParse(id, out var key))
                throw new ArgumentException("No object given.");
            var region = grid.World.Regions.FirstOrDefault(r => r.FindObject(key) is not null) ??
                         throw new ArgumentException($"No object {id} in the world.");
            var sound = form.TryGetValue("sound", out var text) && UUID.TryParse(text, out var s) ? s : UUID.Zero;
            var gain = form.TryGetValue("gain", out var g) ? float.Parse(g, CultureInfo.InvariantCulture) : 1f;
            var flags = form.TryGetValue("flags", out var f) ? Enum.Parse<SoundFlags>(f, true) : SoundFlags.None;
            var kind = form.TryGetValue("kind", out var k) ? k : "trigger";
            var heard = grid.Clients.Where(client => client.Network.CurrentSim?.Name == region.Name).ToList();
            foreach (var client in heard) client.Sound.Heard(kind, region.FindObject(key), sound, gain, flags);
            return heard.Count.ToString();
        }
    }
}
