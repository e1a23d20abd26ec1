using System;

namespace quaritor.Mediation.CommandPattern
{
    /// <summary>
    /// A simple command, where the Execute is a blocking method
    /// </summary>
    public class CommandSync : ICommand
    {
        /// <summary>
        /// Same shape as CommandAsync, but the action runs synchronously on the queue's loop.
        /// </summary>
        public string SubjectId { get; private set; }
        public Action CommandAction { get; private set; }
        public bool CannotSkip { get; private set; }

        /// <summary>
        /// cantSkip set to true keeps priority inserts from being placed ahead of this command.
        /// </summary>
        public CommandSync(string actionId, Action commandAction, bool cantSkip)
        {
            SubjectId = actionId;
            CommandAction = commandAction;
            CannotSkip = cantSkip;
        }
    }
}
