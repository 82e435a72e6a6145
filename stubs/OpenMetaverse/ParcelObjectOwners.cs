// Part of the stand-in for the OpenMetaverse library: who owns the objects on a parcel, and how
// many primitives each.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse
{
    public partial class ParcelObjectOwnersReplyEventArgs(Simulator simulator,
        List<ParcelManager.ParcelPrimOwners> primOwners) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public List<ParcelManager.ParcelPrimOwners> PrimOwners { get; } = primOwners;
    }

    public partial class ParcelManager
    {
        public struct ParcelPrimOwners
        {
            public UUID OwnerID;
            public bool IsGroupOwned;
            public int Count;
        }

        public event EventHandler<ParcelObjectOwnersReplyEventArgs> ParcelObjectOwnersReply;

        /// <summary>
        /// Answers with the owners of the primitives on the parcel, a group apart from an agent.
        /// </summary>
        public void RequestObjectOwners(Simulator simulator, int localID)
        {
            Reply(() =>
            {
                if (simulator.Region.Parcels.FirstOrDefault(land => land.LocalID == localID) is not { } land) return;
                var owners = ObjectsOn(simulator.Region, land).GroupBy(o => (o.OwnerKey, o.GroupOwned))
                    .Select(owner => new ParcelPrimOwners
                        { OwnerID = owner.Key.OwnerKey, IsGroupOwned = owner.Key.GroupOwned, Count = owner.Count() })
                    .ToList();
                ParcelObjectOwnersReply?.Invoke(this, new ParcelObjectOwnersReplyEventArgs(simulator, owners));
            });
        }
    }
}
