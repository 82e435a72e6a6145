/*
 * Loads and saves the Corrade configuration as XML and reports progress and problems through the
 * given Log. Loading deserializes against the configuration schema and namespace, then
 * pattern-matches the resulting state. On success it logs any validation messages as warnings. On
 * failure it logs the exception and validation messages as errors and returns false with a null
 * configuration. Saving first ensures the path to the file exists, then serializes and logs the
 * outcome. Failures in either direction are logged rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Properties;
using CorradeConstants = Corrade.Constants;
using Corrade.Helpers;
using Corrade.Serialization.XML;

namespace Corrade.Serialization.Configuration
{
    using Configuration = global::CorradeConfiguration.CorradeConfiguration;

    public static class Extensions
    {
        /// <summary>
        /// Returns (true, data) only for a SerializationSuccess; a failure, or any state matching
        /// neither case, gives (false, null).
        /// </summary>
        public static async Task<(bool loaded, Configuration have)> LoadConfigurationFile(
            string configurationFile, Log log)
        {
            log.Info(new LogMessage(Strings.Loading_configuration));
            SerializationState<Configuration> state =
                await Serializer.Deserialize<Configuration>(Configuration.XmlSerializer,
                    "urn:corrade-configuration-schema",
                    CorradeConstants.Files.CorradeConfigurationFileSchema, configurationFile);
            switch (state)
            {
                case SerializationSuccess<Configuration> success:
                {
                    log.Info(new LogMessage(Strings.Configuration_loaded));
                    // A successful load can still carry schema validation messages, and these are
                    // only logged and do not stop the data being returned.
                    if (success.ValidationEventArgs is not null)
                        foreach (ValidationEventArgs validation in success.ValidationEventArgs)
                            log.Warn(new LogMessage(Strings.Error_validating_XML, validation.Message),
                                validation.Exception);
                    return (true, success.Data);
                }
                case SerializationFailure<Configuration> failure:
                {
                    log.Error(new LogMessage(Strings.Unable_to_load_configuration, failure.Exception.Message),
                        failure.Exception);
                    if (failure.ValidationEventArgs is not null)
                        foreach (ValidationEventArgs validation in failure.ValidationEventArgs)
                            log.Error(new LogMessage(Strings.Error_parsing_configuration_file, validation.Message),
                                validation.Exception);
                    // Breaking out leads to the shared (false, null) return below.
                    break;
                }
            }

            return (false, null);
        }

        public static async Task SaveConfigurationFile(Configuration configuration, string configurationFile, Log log,
            CancellationToken cancellationToken)
        {
            log.Info(new LogMessage(Strings.Saving_configuration));
            // If the path cannot be created, its exception message is logged and nothing is
            // written.
            if (!Helpers.IO.Files.CreatePathTo(configurationFile, out Exception ex))
            {
                log.Error(new LogMessage(Strings.Could_not_create_path_to_file,
                    configurationFile, ex.Message), ex);
                return;
            }

            SerializationState<Configuration> state = await Serializer.Serialize(configuration,
                Configuration.XmlSerializer, configurationFile, cancellationToken);
            // The outcome is not returned to the caller, so only the log shows whether the save
            // succeeded.
            switch (state)
            {
                case SerializationSuccess<Configuration> _:
                {
                    log.Info(new LogMessage(Strings.Configuration_saved));
                    break;
                }
                case SerializationFailure<Configuration> failure:
                {
                    log.Error(new LogMessage(Strings.Unable_to_save_configuration, failure.Exception.Message),
                        failure.Exception);
                    break;
                }
            }
        }
    }
}
