/*
 * Event argument types that carry a behaviour's name; the started and stopped variants add nothing
 * to the base but let handlers tell the two events apart by type.
 */
using System;
using Corrade.Structures;
using Corrade.RLV;

namespace Corrade.RLV;

public class BehaviourManifestingEventArgs : EventArgs
{
    public BehaviourManifestingEventArgs(string behaviour)
    {
        Behaviour = behaviour;
    }

    public string Behaviour { get; }
}

public class BehaviourStartedManifestingEventArgs : BehaviourManifestingEventArgs
{
    public BehaviourStartedManifestingEventArgs(string behaviour) : base(behaviour)
    {
    }
}

public class BehaviourStoppedManifestingEventArgs : BehaviourManifestingEventArgs
{
    public BehaviourStoppedManifestingEventArgs(string behaviour) : base(behaviour)
    {
    }
}
