/*
 * Runs a caller-supplied SQL statement against an SQLite database file that belongs to one group,
 * and streams back the result rows. The group is resolved first, by UUID or by name, and its UUID
 * names the database file. The statement runs inside a transaction, with optional URL-encoded
 * key/value data bound as parameters. All result cells are collected into a list before anything
 * is yielded, so a failure anywhere in the SQL step surfaces as a command error rather than as
 * partial output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Microsoft.Data.Sqlite;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using Group = CorradeConfiguration.Group;
using Path = System.IO.Path;

namespace Corrade.Commands.Other
{
    /// <summary>
    /// Command registered as "database", requiring the "database" permission.
    /// </summary>
    public class Database : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        /// <summary>
        /// Not readonly because the property-change handler swaps in the latest configuration
        /// instance.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Win32 call that adds a directory to the process DLL search path; used only on Windows to
        /// pick the architecture-specific native SQLite folder.
        /// </summary>
        [DllImport(@"kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetDllDirectory(string lpPathName);

        public Database()
        {
        }

        public Database(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Subscribed here and removed in Dispose so the command does not keep receiving
            // configuration changes after disposal.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "database";

        public override IEnumerable<string> Permissions => new[] {"database"};

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Decode optional option.
            args.GetAs(@"SQL", out string sql);
            // When no data is supplied, an empty CSV is used, so the parameter loop below simply
            // adds nothing.
            CSV data = !args.GetAs(@"data", out CSV data1) ? new CSV() : data1;

            // Resolve group.
            if (UUID.TryParse(group.Name, out UUID groupUUID))
            {
                // For a UUID, resolving it to a name only confirms that the group exists; the UUID
                // itself is kept for the file name.
                var (groupFound, groupName) = await Grid.Resolvers.GroupUUIDToName(_corrade, groupUUID, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!groupFound)
                {
                    throw new CommandException(Error.GroupNotFound);
                }

                // A name must resolve from the UUID or the command refuses to run.
                if (string.IsNullOrEmpty(groupName))
                {
                    throw new CommandException(Error.GroupNotConfigured);
                }
            }
            else
            {
                // For a name, the resolved UUID replaces the unparsed value so the same per-group
                // file is used whichever form the caller gave.
                var (groupResolved, resolvedGroupUUID, _) = await Grid.Resolvers.GroupNameToUUID(_corrade, group.Name, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!groupResolved)
                {
                    _log.Error(new LogMessage(Strings.Could_not_retrieve_group_ID));
                    throw new CommandException(Error.GroupNotFound);
                }

                groupUUID = resolvedGroupUUID;
            }

            // One database per group, for example "<groupUUID>.sqlite" inside the group database
            // directory.
            string databaseFile = Path.Combine(Files.GroupDatabaseFilePath,
                $"{groupUUID}.sqlite");

            // Create the path to the database file.
            if (!Helpers.IO.Files.CreatePathTo(databaseFile, out Exception e1))
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, databaseFile));
                throw new CommandException(Error.PathNotFound);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A 64-bit process searches "x64" and a 32-bit process searches "x86", relative to
                // the current directory.
                SetDllDirectory(Environment.Is64BitProcess ? @"x64" : @"x86");
            }

            // Rows are buffered here because C# does not allow yield return inside a try block
            // that has a catch clause.
            List<string> reply = new List<string>();

            // Connect to database.
            try
            {
                // Open connection.
                SqliteConnectionStringBuilder sqlConnectionSb = new SqliteConnectionStringBuilder
                {
                    DataSource = databaseFile
                };
                await using SqliteConnection sqlite = new SqliteConnection(sqlConnectionSb.ConnectionString);
                await sqlite.OpenAsync(_cancellationToken);

                // Initiate transaction.
                await using SqliteTransaction transaction = sqlite.BeginTransaction();
                // The command is bound to the open transaction so that its work is committed or
                // rolled back with that transaction.
                await using SqliteCommand command = new SqliteCommand(sql, sqlite, transaction);

                // Add any data as parameters.
                if (data != null)
                {
                    // Keys and values are URL-decoded before binding, so an encoded key such as
                    // "%40name" becomes the parameter "@name".
                    foreach (var entry in data.ToKeyValue())
                    {
                        var key = WebUtility.UrlDecode(entry.Key);
                        var value = WebUtility.UrlDecode(entry.Value);
                        command.Parameters.Add(new SqliteParameter(key, value));
                    }
                }

                try
                {
                    await using (SqliteDataReader reader = await command.ExecuteReaderAsync(_cancellationToken))
                    {
                        // If a tuple was returned, encode it.
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Each row is flattened into alternating column name and value
                            // entries. For example, two rows over columns a and b give a, 1, b, 2,
                            // a, 3, b, 4.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                reply.Add(reader.GetName(i));
                                var value = reader.GetValue(i);
                                if (null == value)
                                {
                                    reply.Add(string.Empty);
                                    continue;
                                }

                                reply.Add(value.ToString());
                            }
                        }
                    }

                    // The commit happens only after every row has been read, so an error while
                    // reading leaves the database unchanged.
                    transaction.Commit();
                }
                catch
                {
                    // Rolls back and rethrows, so the outer handler still turns the failure into a
                    // command error.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any failure from opening, parameter binding, execution or reading is reported as
                // SQLExecutionFailed, with the exception message attached.
                throw new CommandException(Error.SQLExecutionFailed, ex.Message);
            }

            foreach (string o in reply)
            {
                yield return o;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the sender, which is the configuration instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
