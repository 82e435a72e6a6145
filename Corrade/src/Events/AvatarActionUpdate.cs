using System.Collections.Generic;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// The animations an avatar plays, with where it stands and how it moves.
/// </summary>
public class AvatarActionUpdate
{
    public List<string> Animations { get; init; }
    public Vector3 Position { get; init; }
    public string Region { get; init; }
    public Quaternion Rotation { get; init; }
    public Vector3 Velocity { get; init; }
}
