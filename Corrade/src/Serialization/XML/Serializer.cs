/*
 * Reads and writes objects as XML with XmlSerializer, returning SerializationSuccess or
 * SerializationFailure instead of throwing. Deserialize validates the file against one schema
 * while copying it through an XmlReader into a string, then deserializes that string. Validation
 * and deserialization are therefore separate passes, and validation problems are collected rather
 * than fatal. Both Serialize overloads write a DOCTYPE for the type's name and the serialized
 * object into a memory stream, then copy it to a file or to a caller's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Corrade.Serialization.XML;

public static class Serializer
{
    public static async Task<SerializationState<T>> Deserialize<T>(XmlSerializer serializer,
        string targetNamespace, string schema, string file)
    {
        var validationEventArgs = new List<ValidationEventArgs>();
        // Because a handler is attached, the validating reader reports schema errors and warnings
        // here instead of throwing, and each one is kept for the result.
        ValidationEventHandler validationEventHandler = (sender, e) => { validationEventArgs.Add(e); };
        var settings = new XmlReaderSettings();
        T configuration;
        try
        {
            // Have to set async to true since we're deserializing asynchronously.
            settings.Async = true;
            // Process DTD.
            settings.DtdProcessing = DtdProcessing.Parse;
            // Do not resolve external resources.
            settings.XmlResolver = null;
            // Set the validation settings.
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                       XmlSchemaValidationFlags.ProcessSchemaLocation |
                                       XmlSchemaValidationFlags.ReportValidationWarnings |
                                       XmlSchemaValidationFlags.ProcessIdentityConstraints;
            settings.Schemas = new XmlSchemaSet();
            // Set event handler for validation errors.
            settings.ValidationEventHandler += validationEventHandler;
            // The schema is added under the target namespace; a schema that cannot be loaded
            // throws and becomes a failure result.
            settings.Schemas.Add(targetNamespace, schema);
            // Create an XML reader for this file.
            await using var fileStream = new FileStream(file, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            using var xmlReader =
                XmlReader.Create(fileStream, settings);
            // Holds the validated markup as text so that XmlSerializer can read it from a string
            // afterwards.
            var outerXmlBuilder = new StringBuilder();
            await using (var outerXmlWriter = new StringWriter(outerXmlBuilder))
            {
                // The first read positions the reader; each ReadOuterXmlAsync returns the current
                // node's markup and moves past it, until the reader stops being interactive at the
                // end of input.
                await xmlReader.ReadAsync();
                while (xmlReader.ReadState == ReadState.Interactive)
                    await outerXmlWriter.WriteAsync(await xmlReader.ReadOuterXmlAsync());
            }

            using var inputTextReader = new StringReader(outerXmlBuilder.ToString());
            // A cast or deserialization error is caught below and returned as a failure.
            configuration = (T)serializer.Deserialize(inputTextReader);
        }
        catch (Exception ex)
        {
            // The failure keeps whatever validation events were collected before the exception.
            return new SerializationFailure<T>(ex, validationEventArgs);
        }
        finally
        {
            // Detaches the collector whether the read succeeded or failed.
            settings.ValidationEventHandler -= validationEventHandler;
        }

        // A success can still carry validation events, so it does not mean the file matched the
        // schema.
        return new SerializationSuccess<T>(configuration, validationEventArgs);
    }

    public static async Task<SerializationState<T>> Serialize<T>(T data, XmlSerializer serializer,
        string file, CancellationToken cancellationToken)
    {
        try
        {
            await using var memoryStream = new MemoryStream();
            await using var xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings
            {
                Async = true, Indent = true, IndentChars = "    ", OmitXmlDeclaration = false
            });
            // Declares the root element named after T, for example CorradeConfiguration, and lists
            // xmlns:xsi and xsi:noNamespaceSchemaLocation as optional attributes in the DTD.
            await xmlWriter.WriteDocTypeAsync(typeof(T).Name, null, null, "<!ATTLIST " + typeof(T).Name +
                                                                          " xmlns:xsi CDATA #IMPLIED xsi:noNamespaceSchemaLocation CDATA #IMPLIED>");
            serializer.Serialize(xmlWriter, data);
            // The file is opened, and truncated by FileMode.Create, only after the XML has been
            // built in memory, so a serialization error leaves an existing file untouched.
            await using var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // Rewinds the memory stream so that the copy starts at the first byte written.
            memoryStream.Position = 0;
            await memoryStream.CopyToAsync(fileStream, cancellationToken);
        }
        catch (Exception ex)
        {
            return new SerializationFailure<T>(ex);
        }

        return new SerializationSuccess<T>();
    }

    /// <summary>
    /// Writes the same output into a stream the caller owns; that stream is neither rewound nor
    /// disposed here.
    /// </summary>
    public static async Task<SerializationState<T>> Serialize<T>(T configuration, XmlSerializer serializer,
        MemoryStream outputStream, CancellationToken cancellationToken)
    {
        try
        {
            await using var memoryStream = new MemoryStream();
            await using var xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings
            {
                Async = true, Indent = true, IndentChars = "    ", OmitXmlDeclaration = false
            });
            await xmlWriter.WriteDocTypeAsync(typeof(T).Name, null, null, "<!ATTLIST " + typeof(T).Name +
                                                                          " xmlns:xsi CDATA #IMPLIED xsi:noNamespaceSchemaLocation CDATA #IMPLIED>");
            serializer.Serialize(xmlWriter, configuration);
            // Rewinds only the internal buffer; the bytes are appended at outputStream's current
            // position.
            memoryStream.Position = 0;
            await memoryStream.CopyToAsync(outputStream, cancellationToken);
        }
        catch (Exception ex)
        {
            return new SerializationFailure<T>(ex);
        }

        return new SerializationSuccess<T>();
    }
}
