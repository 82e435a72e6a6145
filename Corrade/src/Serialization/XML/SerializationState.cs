/*
 * Empty common base that every Serializer result derives from for pattern matching.
 */
namespace Corrade.Serialization.XML;

public class SerializationState<T>;
