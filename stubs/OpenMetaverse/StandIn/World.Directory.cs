// Part of the stand-in for the OpenMetaverse library: the events that the stand-in grid's directory
// lists.
using System;
using System.Collections.Generic;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        public List<WorldEvent> Events { get; set; } = new();
    }

    public class WorldEvent
    {
        public uint ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Creator { get; set; }
        public DateTime Date { get; set; }
        public uint Duration { get; set; }
        public uint Cover { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public UUID CreatorKey => Creator is null ? UUID.Zero : UUID.Parse(Creator);
        public Vector3 Position => At is { Length: 3 } ? new Vector3(At[0], At[1], At[2]) : Vector3.Zero;
    }
}
