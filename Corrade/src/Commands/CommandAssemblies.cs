/*
 * Builds a name-keyed registry of command objects by reflecting over the executing assembly for
 * Command subclasses. Each one is constructed with the shared Corrade instance, configuration, log
 * and cancellation token, and its start and stop events are routed into one OnCommandExecuting
 * event. Execute looks up the command named by the script input, tracks its task in
 * ExecutingCommands and awaits the result. GetEnumerator hands out fresh enumerators, while
 * MoveNext and Current share one cursor that Reset drops. Dispose unhooks the configuration
 * listener, then disposes and clears every registered command, after which Execute returns null.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands
{
    /// <summary>
    /// Registry of every Command subclass in the executing assembly, keyed by command name. It acts
    /// as both the sequence and its own enumerator.
    /// </summary>
    public class CommandAssemblies : IEnumerable<Command>, IEnumerator<Command>
    {
        /// <summary>
        /// These four values are handed to every command's constructor in LoadAssemblies.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly ConcurrentDictionary<string, Command> _commands;
        private readonly Corrade _corrade;
        private readonly Log _log;

        /// <summary>
        /// Replaced by the sender on each PropertyChanged, so commands built by a later
        /// LoadAssemblies call receive the newest configuration object.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Counts commands that LoadAssemblies successfully added and bound; it is changed only
        /// through Interlocked.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set once by Dispose; it also makes Execute return null for any later call.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Creates the collections so that the public constructor, which chains here, can fill the
        /// dictionary during LoadAssemblies.
        /// </summary>
        private CommandAssemblies()
        {
            _commands = new ConcurrentDictionary<string, Command>();
            ExecutingCommands = new AwaitableTaskCollection();
        }

        public CommandAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : this()
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Runs after the fields are assigned, because each command's constructor receives
            // them.
            LoadAssemblies();
            // Dispose removes this subscription before it unloads the commands.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Made on first use and shared by MoveNext and Current; Reset discards it.
        /// </summary>
        private IEnumerator<Command> Enumerator => _enumerator ?? (_enumerator = _commands.Values.GetEnumerator());
        private IEnumerator<Command> _enumerator;
        public int Count => _count;
        public AwaitableTaskCollection ExecutingCommands { get; set; }

        public void Dispose()
        {
            // A second Dispose call returns at once, so commands are not disposed twice through
            // this path.
            if (_disposing)
            {
                return;
            }
            _disposing = true;
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
            UnloadAssemblies();
        }

        public IEnumerator<Command> GetEnumerator()
        {
            // Each call returns an independent enumerator, unaffected by the shared cursor behind
            // MoveNext and Current.
            return _commands.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public event EventHandler<CommandExecutingEventArgs> OnCommandExecuting;

        public Command Current => Enumerator.Current;

        object IEnumerator.Current => Enumerator.Current;

        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            // The next MoveNext or Current builds a new enumerator over the dictionary's values at
            // that moment.
            _enumerator = null;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast to the configuration type, so an event raised by another type
            // throws InvalidCastException here.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        ///     Handles command stopped executing events.
        /// </summary>
        /// <param name="sender">the command that sent the event</param>
        /// <param name="e">event arguments</param>
        private void OnCommandStoppedExecuting(object sender, CommandStoppedExecutingEventArgs e)
        {
            // Start and stop both go out through the same event with this registry as sender, so
            // subscribers tell them apart by the runtime type of the arguments.
            OnCommandExecuting?.Invoke(this, e);
        }

        private void OnCommandStartedExecuting(object sender, CommandStartedExecutingEventArgs e)
        {
            OnCommandExecuting?.Invoke(this, e);
        }

        /// <summary>
        ///     Loads Corrade commands.
        /// </summary>
        public void LoadAssemblies()
        {
            // The count restarts at zero, and only commands added during this run increment it.
            Interlocked.Exchange(ref _count, 0);
            // IsSubclassOf matches direct and indirect subclasses of Command, but not Command
            // itself.
            foreach (var type in (from type in Assembly.GetExecutingAssembly().GetTypes()
                where type.IsSubclassOf(typeof(Command))
                select type))
            {
                try
                {
                    // A type without a constructor of exactly these four parameter types yields
                    // null here, which the null check below turns into a logged ArgumentException.
                    var commandObj = type.GetConstructor(new[]
                        {
                            typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log),
                            typeof(CancellationToken)
                        })
                        ?.Invoke(new object[] {_corrade, _configuration, _log, _cancellationToken}) as Command;
                    if (commandObj == null)
                    {
                        throw new ArgumentException(Properties.Strings.Could_not_create_assembly);
                    }
                    // When two commands share a Name, the first one registered keeps it. The later
                    // one is logged, disposed and skipped without binding events or counting.
                    if (!_commands.TryAdd(commandObj.Name, commandObj))
                    {
                        _log.Warn(new LogMessage(Properties.Strings.Unable_to_register_assembly, commandObj.Name));
                        commandObj?.Dispose();
                        commandObj = null;
                        continue;
                    }
                    BindEventHandlers(commandObj);
                    Interlocked.Increment(ref _count);
                }
                catch (Exception e)
                {
                    // A failure for one type is logged and the loop moves on, so the remaining
                    // commands still load.
                    _log.Error(new LogMessage(Properties.Strings.Could_not_instantiate_assembly, type, e.Message), e);
                }
            }
            _log.Info(new LogMessage(Properties.Strings.Registering_commands, Count));
        }

        /// <summary>
        ///     Tries to find a command for execution in the assemblies dictionary.
        /// </summary>
        /// <param name="name">the name of the command</param>
        /// <param name="trackedAssembly">the command</param>
        /// <returns>true if the command was found</returns>
        public bool TryGetAssembly(string name, out Command trackedAssembly)
        {
            return _commands.TryGetValue(name, out trackedAssembly);
        }

        /// <summary>
        ///     Executes a Corrade command.
        /// </summary>
        /// <param name="args">the input arguments</param>
        /// <returns>awaitable task that completes to a map of output parameters</returns>
        public async Task<Dictionary<string, object>> Execute(ScriptInput args)
        {
            // Returns null instead of throwing once cancellation is requested or Dispose has
            // begun.
            if (_cancellationToken.IsCancellationRequested || _disposing)
            {
                return null;
            }
            var commandName = (string) args[@"command"];
            // An unknown command name is logged and yields null, the same result as the cancelled
            // case.
            if (!_commands.TryGetValue(commandName, out var command))
            {
                _log.Error(new LogMessage(Properties.Strings.Assembly_not_found, commandName), null);
                return null;
            }
            var executeTask = command.Execute(args);
            // The task is placed in ExecutingCommands before the await, so it is tracked while
            // still running.
            ExecutingCommands.Create(executeTask);
            return await executeTask;
        }

        public bool Exists(string name)
        {
            return _commands.ContainsKey(name);
        }

        /// <summary>
        /// Binds event handlers for Corrade commands.
        /// </summary>
        /// <param name="command">the command to bind event handlers for</param>
        private void BindEventHandlers(Command command)
        {
            command.OnCommandStartedExecuting += OnCommandStartedExecuting;
            command.OnCommandStoppedExecuting += OnCommandStoppedExecuting;
        }

        /// <summary>
        /// Unloads all assemblies containing Corrade command implementations.
        /// </summary>
        private void UnloadAssemblies()
        {
            // Disposal works on a snapshot list, and the dictionary is cleared only after the loop
            // finishes.
            var commands = new List<Command>(_commands.Values);
            for (var i = 0; i < commands.Count; ++i)
            {
                try
                {
                    // Handlers are unbound before disposal, so a stop event raised during Dispose
                    // is no longer forwarded.
                    UnbindEventHandlers(commands[i]);
                    if (commands[i] != null)
                    {
                        _log.Debug(new LogMessage(Properties.Strings.Disposing_assembly, @"Command",
                            commands[i].GetType().Name));
                        commands[i].Dispose();
                        commands[i] = null;
                    }
                }
                catch (NullReferenceException)
                {
                }
                catch (ObjectDisposedException)
                {
                    // A command that was already disposed is simply dropped. Any other exception
                    // is logged below, and the loop continues with the next command.
                    commands[i] = null;
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage(Properties.Strings.Errors_encountered_whilst_disposing_object,
                        ex.Message), ex);
                }
            }
            // Leaves the registry empty, so TryGetAssembly, Exists and Execute find nothing
            // afterwards.
            _commands.Clear();
        }

        /// <summary>
        /// Unbinds event handlers for Corrade commands.
        /// </summary>
        /// <param name="command">the command to unbind event handlers for</param>
        private void UnbindEventHandlers(Command command)
        {
            // The handlers removed here are the two attached in BindEventHandlers.
            command.OnCommandStartedExecuting -= OnCommandStartedExecuting;
            command.OnCommandStoppedExecuting -= OnCommandStoppedExecuting;
        }
    }
}
