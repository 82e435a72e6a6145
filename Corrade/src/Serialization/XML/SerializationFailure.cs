/*
 * Failure result from Serializer: it carries the exception that stopped the operation, plus the
 * schema validation events gathered before it when the two-argument constructor is used; otherwise
 * ValidationEventArgs stays null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using Corrade.Serialization.XML;

namespace Corrade.Serialization.XML;

public class SerializationFailure<T> : SerializationState<T>
{
    public SerializationFailure(Exception exception)
    {
        Exception = exception;
    }

    public SerializationFailure(Exception exception, List<ValidationEventArgs> validationEventArgs)
        : this(exception)
    {
        ValidationEventArgs = validationEventArgs;
    }

    public Exception Exception { get; }
    public List<ValidationEventArgs> ValidationEventArgs { get; }
}
