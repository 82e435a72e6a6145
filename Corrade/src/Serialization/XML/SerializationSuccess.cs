/*
 * Success result from Serializer: Data holds the deserialized object and ValidationEventArgs any
 * schema warnings or errors seen; the parameterless form, used after serializing, leaves both at
 * their defaults.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using Corrade.Serialization.XML;

namespace Corrade.Serialization.XML;

public class SerializationSuccess<T> : SerializationState<T>
{
    public SerializationSuccess()
    {
    }

    public SerializationSuccess(T data) : this()
    {
        Data = data;
    }

    public SerializationSuccess(T data, List<ValidationEventArgs> validationEventArgs) : this(data)
    {
        ValidationEventArgs = validationEventArgs;
    }

    public T Data { get; }
    public List<ValidationEventArgs> ValidationEventArgs { get; }
}
