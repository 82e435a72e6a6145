// Part of the stand-in for the OpenMetaverse library: the grid-side happenings of agents moving
// about: another agent offers the program's agent a teleport ("lure": agent, optional message and
// to), or accepts a teleport it was offered ("acceptlure": agent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    internal static class AvatarHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["lure"] = Lure;
            StandInGrid.Happenings["acceptlure"] = AcceptLure;
        }

        private static WorldAgent Agent(StandInGrid grid, IDictionary<string, string> form, string key)
        {
            var names = form.TryGetValue(key, out var name) ? name.Split(' ', 2) : [];
            return names.Length == 2 && grid.World.FindAgent(names[0], names[1]) is { } agent
                ? agent
                : throw new ArgumentException($"No agent named by {key}.");
        }

        /// <summary>
        /// The agent offers a teleport to the named agent, else to every agent logged in to the
        /// grid; the reply is the offer's session.
        /// </summary>
        private static string Lure(StandInGrid grid, IDictionary<string, string> form)
        {
            var from = Agent(grid, form, "agent");
            var to = form.ContainsKey("to")
                ? [Agent(grid, form, "to")]
                : grid.World.Agents.Where(agent => grid.World.IsOnline(agent) && !agent.Online).ToList();
            var session = UUID.Random();
            foreach (var agent in to)
            {
                var message = new WorldMessage
                {
                    From = from.Key, FromName = from.Name, To = agent.Key,
                    Message = form.TryGetValue("message", out var text) ? text : string.Empty, Session = session,
                    Dialog = InstantMessageDialog.RequestTeleport, Time = DateTime.UtcNow
                };
                grid.World.Deliver(message);
                AgentManager.Receive(grid, message);
            }

            return session.ToString();
        }

        /// <summary>
        /// The agent takes the newest teleport offered to it; the reply is the region it went to.
        /// </summary>
        private static string AcceptLure(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = Agent(grid, form, "agent");
            return grid.World.AcceptLure(agent) is null
                ? throw new ArgumentException($"{agent.Name} was offered no teleport.")
                : agent.Region;
        }
    }
}
