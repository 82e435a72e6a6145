// Part of the stand-in for the OpenMetaverse library: the shape of the stand-in grid's agents (their
// visual parameters and trial flag) and the grid-side happening of another agent changing its
// appearance ("appearance": agent, optional params as a list of numbers 0-255, optional trial),
// which the grid sends to the clients in that agent's region.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        /// <summary>
        /// The agent's visual parameters, one byte each, as its viewer last set them.
        /// </summary>
        public List<byte> VisualParams { get; set; } = new();

        public bool Trial { get; set; }
    }

    public partial class StandInGrid
    {
        [ModuleInitializer]
        internal static void RegisterAppearance()
        {
            Happenings["appearance"] = Appearance;
        }

        /// <summary>
        /// The agent changes its appearance and rebakes; the reply is the number of its bakes.
        /// </summary>
        private static string Appearance(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            if (form.TryGetValue("params", out var values))
                agent.VisualParams = values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(value => byte.Parse(value, CultureInfo.InvariantCulture)).ToList();
            if (form.TryGetValue("trial", out var trial)) agent.Trial = bool.Parse(trial);
            ++agent.Bakes;
            foreach (var client in grid._clients.Keys.Select(key => grid.TryGetClient(key, out var found) ? found : null)
                         .Where(client => client is not null))
                client.Avatars.ShowAppearance(agent);
            return agent.Bakes.ToString(CultureInfo.InvariantCulture);
        }
    }
}
