using OpenMetaverse;

namespace Corrade.Structures;

/// <summary>
/// One RLV command an object sent: @behaviour:option=param, and the object that sent it.
/// </summary>
public class RLVRule
{
    public string Behaviour { get; set; }
    public string Option { get; set; }
    public string Param { get; set; }
    public UUID ObjectUUID { get; set; }
}

/// <summary>
/// The groups RLV behaviours fall into; behaviours are ordered by category.
/// </summary>
public enum BehaviourCategory
{
    Inventory,
    Movement,
    Restrictions,
    Version
}
