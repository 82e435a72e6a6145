// Part of the stand-in for the OpenMetaverse library: the name-values an object carries, such as
// the inventory item an attachment came from.

namespace OpenMetaverse
{
    public struct NameValue(string name, object value)
    {
        public string Name = name;
        public object Value = value;
    }
}

namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public NameValue[] NameValues;
    }
}
