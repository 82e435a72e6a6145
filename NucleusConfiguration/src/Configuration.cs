/*
 * Loads a configuration from an XML file, validating it against a schema while it is read. Load
 * streams the file through a validating reader, copies the outer XML of each top-level element
 * into a string, and deserializes that string into a Configuration. Failures are returned rather
 * than thrown, paired with a default-valued instance. The schema set is static and shared, and
 * every constructor call adds "Nucleus.xsd" to it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NucleusConfiguration
{
    [XmlRoot(Namespace = Namespace, ElementName = nameof(Configuration))]
    public class Configuration
    {
        private const string Namespace = "urn:corrade-nucleus-schema";

        /// <summary>
        ///     What prefix should the HTTP listener listen to.
        /// </summary>
        [XmlElement(ElementName = "Prefix")]
        public string Prefix { get; set; } = "http://+:54377/";

        [XmlElement(ElementName = "Enabled")]
        public bool Enabled { get; set; } = true;

        [XmlElement(ElementName = "CodeWord")]
        public string CodeWord { get; set; } = "nucleus";

        private static readonly XmlSchemaSet SchemaSet = new XmlSchemaSet();

        public Configuration()
        {
            // Registers the schema under the same namespace as the XmlRoot, so the root element
            // and its children are validated against it.
            SchemaSet.Add(Namespace, "Nucleus.xsd");
        }

        private static XmlSerializer XmlSerializer { get; } = new XmlSerializer(typeof(Configuration));

        /// <summary>
        /// SchemaSet is declared earlier, so its static initializer has already run here; Load is
        /// an instance method, so a constructor has added the schema before any read.
        /// </summary>
        private static XmlReaderSettings XmlReaderSettings { get; } = new XmlReaderSettings
        {
            Async = true,
            ValidationType = ValidationType.Schema,
            IgnoreWhitespace = true,
            Schemas = SchemaSet,
            ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings |
                              XmlSchemaValidationFlags.ProcessIdentityConstraints,
            DtdProcessing = DtdProcessing.Parse,
            XmlResolver = null
        };

        private static XmlWriterSettings XmlWriterSettings { get; } = new XmlWriterSettings
        {
            Async = true,
            Indent = true,
            IndentChars = "    ",
            OmitXmlDeclaration = false
        };

        public async Task<(Configuration, Exception)> Load(FileInfo file)
        {
            try
            {
                await using (var inputStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                                 FileShare.ReadWrite))
                using (var reader = XmlReader.Create(inputStream, XmlReaderSettings))
                {
                    var stringBuilder = new StringBuilder();
                    await
                        using (var xmlTextReader = new StringWriter(stringBuilder))
                        {
                            // ReadOuterXmlAsync moves past the element it returns, so the loop
                            // stops at end of input or at the first non-element content node.
                            while (await reader.MoveToContentAsync() == XmlNodeType.Element)
                            {
                                await xmlTextReader.WriteAsync(await reader.ReadOuterXmlAsync());
                            }
                        }
                    
                    using var xmlStringReader = new StringReader(stringBuilder.ToString());
                    return ((Configuration) XmlSerializer.Deserialize(xmlStringReader), default);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or a validation or deserialization error,
                // yields the property defaults plus the exception.
                return (new Configuration(), ex);
            }
        }
    }
}
