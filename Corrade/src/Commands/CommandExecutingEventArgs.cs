using System;

namespace Corrade.Commands
{
    /// <summary>
    /// Event arguments base for any command event.
    /// </summary>
    public class CommandExecutingEventArgs : EventArgs
    {
        /// <summary>
        /// Instantiates command execution event arguments.
        /// </summary>
        /// <param name="command"></param>
        public CommandExecutingEventArgs(string command)
        {
            // Command holds the command name as a string, not the Command object.
            Command = command;
        }

        /// <summary>
        /// Returns the command asserting an event.
        /// </summary>
        public string Command { get; set; }
    }

    /// <summary>
    /// Event arguments for a started command.
    /// </summary>
    public class CommandStartedExecutingEventArgs : CommandExecutingEventArgs
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="command">the command that is executing</param>
        public CommandStartedExecutingEventArgs(string command) : base(command)
        {
        }
    }

    /// <summary>
    /// Event arguments for a stopped command.
    /// </summary>
    public class CommandStoppedExecutingEventArgs : CommandExecutingEventArgs
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="command">the command that has been executed</param>
        public CommandStoppedExecutingEventArgs(string command) : base(command)
        {
        }
    }
}
