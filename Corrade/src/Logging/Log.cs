/*
 * Wraps a log4net ILog and adds an extension method per level. Each method joins a LogMessage's
 * parts with " : ", puts a resource string for the level in front, writes the line to the ILog,
 * then raises the static OnLogMessage event with the same text. Error and Warn also embed the
 * caller's file name without extension, the member name and the line number. ILog must be set
 * before any of these methods is called.
 */
using System;
using System.Runtime.CompilerServices;
using log4net;
using Corrade.Properties;

namespace Corrade.Logging
{
    public class Log
    {
        public ILog ILog { get; set; }

        public Log()
        {
        }

        public Log(ILog log) : this()
        {
            ILog = log;
        }
    }

    public static class LogExtensions
    {
        public delegate void LogCallback(object message, LogLevel level);

        /// <summary>
        /// The event is static, so every subscriber receives lines from every Log instance; with no
        /// subscribers, the invoke does nothing.
        /// </summary>
        public static event LogCallback OnLogMessage;

        public static void Info(this Log log, LogMessage messages, [CallerFilePath] string path = null,
            [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            // Info and Debug take caller information but leave it out of the text.
            var message = $"{Strings.Info} : {string.Join(" : ", messages.Messages)}";
            log.ILog.Info(message);
            OnLogMessage?.Invoke(message, LogLevel.Info);
        }

        public static void Debug(this Log log, LogMessage messages, [CallerFilePath] string path = null,
            [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            var message = $"{Strings.Debug} : {string.Join(" : ", messages.Messages)}";
            log.ILog.Debug(message);
            OnLogMessage?.Invoke(message, LogLevel.Debug);
        }

        public static void Error(this Log log, LogMessage messages, Exception exception = null,
            [CallerFilePath] string path = null,
            [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            var message = $"{Strings.Error} : {System.IO.Path.GetFileNameWithoutExtension(path)} : {caller}@{line} : {string.Join(" : ", messages.Messages)}";
            {
                if (exception == null)
                {
                    log.ILog.Error(message);
                }
                else
                {
                    // log4net receives the exception as its own argument rather than as part of
                    // the message text.
                    log.ILog.Error(message, exception);
                }
            }
            OnLogMessage?.Invoke(message, LogLevel.Error);
        }

        public static void Warn(this Log log, LogMessage messages, [CallerFilePath] string path = null,
            [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            var message = $"{Strings.Warning} : {System.IO.Path.GetFileNameWithoutExtension(path)} : {caller}@{line} : {string.Join(" : ", messages.Messages)}";
            log.ILog.Warn(message);
            OnLogMessage?.Invoke(message, LogLevel.Error);
        }

        /// <summary>
        /// Although the exception parameter is required here, null is still accepted and falls back
        /// to the plain Warn call.
        /// </summary>
        public static void Warn(this Log log, LogMessage messages, Exception exception, [CallerFilePath] string path = null,
            [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            var message = $"{Strings.Warning} : {System.IO.Path.GetFileNameWithoutExtension(path)} : {caller}@{line} : {string.Join(" : ", messages.Messages)}";
            {
                if (exception == null)
                {
                    log.ILog.Warn(message);
                }
                else
                {
                    log.ILog.Warn(message, exception);
                }
            }
            OnLogMessage?.Invoke(message, LogLevel.Error);
        }
    }
}
