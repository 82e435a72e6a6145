using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using log4net;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using OpenMetaverse;
using Logger = log4net.Repository.Hierarchy.Logger;
using SlidingMemoryAppender = Corrade.Logging.log4net.SlidingMemoryAppender;
using Strings = Corrade.Properties.Strings;

namespace Corrade;

/// <summary>
/// The entry point: sets up the logs, loads the configurations and runs Corrade until Ctrl-C or
/// SIGTERM, then logs out and disposes it.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        Directory.SetCurrentDirectory(Files.CurrentWorkingDirectory);
        using var cancellationTokenSource = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellationTokenSource.Cancel();
        };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            cancellationTokenSource.Cancel();
        });
        return await Run(cancellationTokenSource.Token);
    }

    /// <summary>
    /// Runs Corrade from the files in the current directory until the token is cancelled.
    /// </summary>
    public static async Task<int> Run(CancellationToken cancellationToken)
    {
        var (log, openMetaverseLog) = await SetupLogging();
        OpenMetaverse.Logger.LogCallback openMetaverseLogger = (message, level) =>
        {
            switch (level)
            {
                case OpenMetaverse.Helpers.LogLevel.Error:
                    openMetaverseLog.Error(message);
                    break;
                case OpenMetaverse.Helpers.LogLevel.Warning:
                    openMetaverseLog.Warn(message);
                    break;
                case OpenMetaverse.Helpers.LogLevel.Debug:
                    openMetaverseLog.Debug(message);
                    break;
                default:
                    openMetaverseLog.Info(message);
                    break;
            }
        };
        OpenMetaverse.Logger.OnLogMessage += openMetaverseLogger;
        try
        {
            log.Info(new LogMessage(Strings.Welcome_to_Corrade, Constants.Corrade.CorradeVersion));
            Directory.CreateDirectory(Files.StateDirectory);

            var (nucleusConfiguration, nucleusException) = await new NucleusConfiguration.Configuration()
                .Load(new FileInfo(Constants.Corrade.nucleusConfiguration));
            if (nucleusException is not null)
                log.Info(new LogMessage(Strings.Custom_configuration_for_Nucleus_is_not_available_so_defaults_will_be_used,
                    nucleusException.Message));
            // disposed after Corrade, when Run ends
            using var nucleus = nucleusConfiguration.Enabled
                ? new Servers.Nucleus.NucleusServer(nucleusConfiguration, log, cancellationToken)
                : null;

            var (loaded, configuration) =
                await Serialization.CorradeConfiguration.Extensions.LoadConfigurationFile(
                    Files.CorradeConfigurationFile, log);
            if (!loaded)
            {
                log.Error(new LogMessage(Strings.Unable_to_load_configuration, Files.CorradeConfigurationFile));
                return 1;
            }

            // Corrade runs until Stop has logged out, so that its notifications still go out
            using var running = new CancellationTokenSource();
            using var corrade = new Corrade(configuration, log, openMetaverseLog, running.Token);
            try
            {
                await corrade.Start().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }

            log.Info(new LogMessage(Strings.Stopping_Corrade_service));
            var stop = corrade.Stop();
            if (await Task.WhenAny(stop, Task.Delay(Constants.Corrade.windowsServiceTimeout)) == stop)
                log.Info(new LogMessage(Strings.Service_terminated_gracefully));
            else
                log.Warn(new LogMessage(Strings.Could_not_terminate_gracefully_forcibly_stopping));
            await running.CancelAsync();
            return 0;
        }
        catch (Exception ex)
        {
            log.Error(new LogMessage(Strings.Unhandled_error, ex.Message), ex);
            return 1;
        }
        finally
        {
            OpenMetaverse.Logger.OnLogMessage -= openMetaverseLogger;
        }
    }

    /// <summary>
    /// Configures log4net from Log4Net.config, else from the embedded default, and adds the two
    /// sliding memory appenders that Nucleus serves the last lines of the logs from.
    /// </summary>
    private static async Task<(Log, OpenMetaverseLog)> SetupLogging()
    {
        var assembly = typeof(Program).Assembly;
        var repository = (Hierarchy)LogManager.GetRepository(assembly);
        if (File.Exists(Files.Log4NetConfig))
            XmlConfigurator.Configure(repository, new FileInfo(Files.Log4NetConfig));
        else
            await using (var stream =
                         await Helpers.IO.Files.LoadManifestResource(assembly,
                             Constants.Corrade.defaultLog4NETConfigResource))
                XmlConfigurator.Configure(repository, stream);

        foreach (var (loggerName, appenderName) in new[]
                 {
                     (Constants.Corrade.corradeLogger, Constants.Corrade.corradeSlidingAppenderName),
                     (Constants.Corrade.openmetaverseLogger, Constants.Corrade.openmetaverseSlidingAppenderName)
                 })
        {
            var logger = (Logger)repository.GetLogger(loggerName);
            if (logger.GetAppender(appenderName) is not null) continue;
            var layout = new PatternLayout("%date %level %logger{1} - %message%newline");
            layout.ActivateOptions();
            var appender = new SlidingMemoryAppender(100) { Name = appenderName, Layout = layout };
            appender.ActivateOptions();
            logger.AddAppender(appender);
        }

        repository.Configured = true;
        return (new Log(LogManager.GetLogger(assembly, Constants.Corrade.corradeLogger)),
            new OpenMetaverseLog(LogManager.GetLogger(assembly, Constants.Corrade.openmetaverseLogger)));
    }
}
