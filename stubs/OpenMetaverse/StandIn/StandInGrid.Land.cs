// Part of the stand-in for the OpenMetaverse library: the grid-side happenings on land: an estate
// owner who makes an agent an estate manager or no longer one.
using System;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        /// <summary>
        /// "estatemanager": region=name, agent=key, manager=true|false.
        /// </summary>
        [ModuleInitializer]
        internal static void AddLandHappenings()
        {
            Happenings["estatemanager"] = (grid, form) =>
            {
                var region = grid.World.FindRegion(form["region"]) ?? throw new ArgumentException("unknown region");
                var estate = grid.World.FindEstate(region) ?? throw new ArgumentException("no estate");
                return WorldEstate.Change(estate.Managers, UUID.Parse(form["agent"]), bool.Parse(form["manager"]))
                    ? "changed"
                    : "unchanged";
            };
        }
    }
}
