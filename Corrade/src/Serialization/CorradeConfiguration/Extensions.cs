/*
 * Loads and saves the Corrade configuration through the XML Serializer and turns every result into
 * log messages instead of exceptions. LoadConfigurationFile deserializes a file against the
 * configuration schema and returns true with the configuration, or false with null.
 * SaveConfigurationFile first makes sure the path to the configured configuration-file location
 * exists, then writes the configuration to the given file. Both methods branch on whether
 * Serializer returned a SerializationSuccess or a SerializationFailure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization.XML;
using CorradeConfiguration;
using Log = Corrade.Logging.Log;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Serialization.CorradeConfiguration;

public static class Extensions
{
    public static async Task<(bool succeeded, global::CorradeConfiguration.CorradeConfiguration configuration)>
        LoadConfigurationFile(string configurationFile, Log log)
    {
        log.Info(new LogMessage(Strings.Loading_configuration));
        switch (await Serializer.Deserialize<global::CorradeConfiguration.CorradeConfiguration>(
                    global::CorradeConfiguration.CorradeConfiguration.XmlSerializer,
                    "urn:corrade-configuration-schema",
                    Constants.Files.CorradeConfigurationFileSchema,
                    configurationFile))
        {
            case SerializationSuccess<global::CorradeConfiguration.CorradeConfiguration> success:
                log.Info(new LogMessage(Strings.Configuration_loaded));
                // Schema problems met during a successful load are logged only as warnings, and
                // the load still succeeds; a load fails only when deserialization throws.
                if (success.ValidationEventArgs != null)
                    foreach (var validationEventArg in success.ValidationEventArgs)
                        log.Warn(new LogMessage(Strings.Error_validating_XML, validationEventArg.Message),
                            validationEventArg.Exception);
                return (true, success.Data);
            case SerializationFailure<global::CorradeConfiguration.CorradeConfiguration> failure:
                log.Error(new LogMessage(Strings.Unable_to_load_configuration, failure.Exception.Message),
                    failure.Exception);
                // On failure, the validation messages gathered before the exception are logged as
                // errors next to it.
                if (failure.ValidationEventArgs != null)
                    foreach (var validationEventArg in failure.ValidationEventArgs)
                        log.Error(new LogMessage(Strings.Error_parsing_configuration_file, validationEventArg.Message),
                            validationEventArg.Exception);
                return (false, null);
        }

        // Reached only for a SerializationState that is neither a success nor a failure, which
        // counts as a failed load.
        return (false, null);
    }

    public static async Task SaveConfigurationFile(
        global::CorradeConfiguration.CorradeConfiguration configuration, string configurationFile, Log log,
        CancellationToken cancellationToken)
    {
        log.Info(new LogMessage(Strings.Saving_configuration));
        // The path is created for the constant configuration-file location; if that fails, the
        // error is logged and nothing is serialized.
        if (!Helpers.IO.Files.CreatePathTo(Constants.Files.CorradeConfigurationFile, out Exception ex))
        {
            log.Error(new LogMessage(Strings.Could_not_create_path_to_file, Constants.Files.CorradeConfigurationFile,
                ex.Message), ex);
            return;
        }

        switch (await Serializer.Serialize(configuration, global::CorradeConfiguration.CorradeConfiguration.XmlSerializer,
                    configurationFile, cancellationToken))
        {
            // A successful save carries no data, so only the outcome is logged.
            case SerializationSuccess<global::CorradeConfiguration.CorradeConfiguration> _:
                log.Info(new LogMessage(Strings.Configuration_saved));
                break;
            case SerializationFailure<global::CorradeConfiguration.CorradeConfiguration> failure:
                log.Error(new LogMessage(Strings.Unable_to_save_configuration, failure.Exception.Message),
                    failure.Exception);
                break;
        }
    }
}
