using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Mediation.CommandPattern
{
    /// <summary>
    /// A class which helps to queue up commands and then run them in order
    /// </summary>
    public class CommandQueue
    {
        #region Callbacks

        public Action<ICommand> OnStartCommand;
        public Action<ICommand> OnCommandComplete;

        /// <summary>
        /// When the number of commands change
        /// </summary>
        public Action OnCommandCountChanged;

        /// <summary>
        /// Notify when there was some issue with a command
        /// Not specifically only fatal errors, just any issue
        /// </summary>
        public Action<IResponseDTO, string> ErrorNotifier;

        #endregion

        /// <summary>
        /// Index 0 is the next command to run; the running command has already been removed.
        /// </summary>
        private List<ICommand> _commandQueue = new List<ICommand>();
        public bool OngoingAction { get; private set; } = false;
        /// <summary>
        /// Holds distinct subject ids, so duplicates in the queue appear once; it is rebuilt after
        /// pops and removals.
        /// </summary>
        public readonly HashSet<string> UpcomingCommands = new HashSet<string>();
        public ICommand CurrentCommand { get; private set; } = null;
        public int TotalCommands => _commandQueue.Count;

        /// <summary>
        /// Add your command to the queue
        /// </summary>
        /// <param name="command"></param>
        public void AddCommand(ICommand command)
        {
            _commandQueue.Add(command);
            UpcomingCommands.Add(command.SubjectId);
            OnCommandCountChanged?.Invoke();
        }

        /// <summary>
        /// Removes the first element from the queue and returns it
        /// </summary>
        /// <returns>The first element, gone from the queue</returns>
        private ICommand PopFront()
        {
            ICommand c = _commandQueue[0];
            _commandQueue.RemoveAt(0);
            return c;
        }
        
        /// <summary>
        /// Runs all the commands in order
        /// </summary>
        public async Task RunCommand()
        {
            // Only one run loop at a time; a second call returns at once while commands added
            // meanwhile are picked up by the running loop.
            if (OngoingAction)
            {
                return;
            }
            
            OngoingAction = true;

            // Count is re-checked each pass, so commands added during an await still run in this
            // same loop.
            while (TotalCommands > 0)
            {
                ICommand command = PopFront();
                CurrentCommand = command;
                // Rebuilt after the pop so the running command's id is no longer listed as
                // upcoming, unless another queued command shares it.
                RefreshUpcomingCommands();
                OnStartCommand?.Invoke(command);
                OnCommandCountChanged?.Invoke();

                CommandResponse response;
                if (command is CommandAsync commandAsync)
                {
                    response = await CommandLib.InvokeAsync(commandAsync);
                }
                else if (command is CommandSync commandSync)
                {
                    response = CommandLib.InvokeSync(commandSync);
                }
                else response = new CommandResponse { Success = false, ErrorMessage = "How did you get a non icommand in here" };
                
                // A failed command does not stop the loop; it is reported and the next command
                // runs.
                if (!response.Success)
                {
                    ErrorNotifier?.Invoke(response, command.SubjectId);
                }

                OnCommandComplete?.Invoke(command);
            }

            // Reset only after the queue is drained, so a new BeginCommands call can start a fresh
            // loop.
            CurrentCommand = null;
            OngoingAction = false;
            OnCommandCountChanged?.Invoke();
        }
        
        /// <summary>
        /// Adds a command to the very front of the queue
        /// </summary>
        public void AddPriorityCommand(ICommand command)
        {
            // Goes in just after the last command that cannot be skipped. With queue [no-skip,
            // skippable, no-skip, skippable] the new command goes in at index 3; if all are
            // no-skip it goes at the end.
            int index = 0;
            // We need to skip all commands which Cannot be skipped
            for (int i = 0; i < TotalCommands; i++)
            {
                if (_commandQueue[i].CannotSkip)
                {
                    index = i + 1;
                }
            }
            
            _commandQueue.Insert(index, command);
            UpcomingCommands.Add(command.SubjectId);
            OnCommandCountChanged?.Invoke();
        }

        /// <summary>
        /// Looks at the next command in the queue without removing it
        /// </summary>
        /// <returns></returns>
        public ICommand PeekUpcoming()
        {
            if (TotalCommands == 0)
            {
                return null;
            }

            return _commandQueue[0];
        }

        public void BeginCommands()
        {
            if (!OngoingAction)
            {
                // Fire and forget; exceptions inside commands are already turned into responses.
                _ = RunCommand();
            }
        }

        /// <summary>
        /// A helper method to add a sync command to the queue and begin the commands
        /// </summary>
        /// <param name="id">An id to show as a reference for this command</param>
        /// <param name="act">The action to invoke when this command runs</param>
        /// <param name="cannotSkip">if no other command can go before it, even in the case of a <c>PushAndRun</c></param>
        public void AddAndRun(string id, Action act, bool cannotSkip = false)
        {
            CommandSync commandSync = new CommandSync(id, act, cannotSkip);
            AddCommand(commandSync);
            BeginCommands();
        }

        /// <summary>
        /// A helper method to add a sync command to the front of the queue and begin the commands
        /// </summary>
        /// <param name="id">An id to show as a reference for this command</param>
        /// <param name="act">The action to invoke</param>
        /// <param name="cannotSkip">if no other command can go before it, even in the case of a <c>PushAndRun</c></param>
        public void PushAndRun(string id, Action act, bool cannotSkip = false)
        {
            CommandSync commandSync = new CommandSync(id, act, cannotSkip);
            AddPriorityCommand(commandSync);
            BeginCommands();
        }

        /// <summary>
        /// A helper method to add an async command to the queue and begin the commands
        /// </summary>
        /// <param name="id">An id to show as a reference for this command</param>
        /// <param name="act">The async action to invoke</param>
        /// <param name="cannotSkip">if no other command can go before it, even in the case of a <c>PushAndRun</c></param>
        public void AddAsyncAndRun(string id, Func<Task> act, bool cannotSkip = false)
        {
            CommandAsync c = new CommandAsync(id, act, cannotSkip);
            AddCommand(c);
            BeginCommands();
        }

        /// <summary>
        /// A helper method to add an async command to the front of the queue and begin the commands
        /// </summary>
        /// <param name="id">An id to show as a reference for this command</param>
        /// <param name="act">The async action to invoke</param>
        /// <param name="cannotSkip">if no other command can go before it, even in the case of a <c>PushAndRun</c></param>
        public void PushAsyncAndRun(string id, Func<Task> act, bool cannotSkip = false)
        {
            CommandAsync c = new CommandAsync(id, act, cannotSkip);
            AddPriorityCommand(c);
            BeginCommands();
        }

        public void RemoveCommandsById(string id)
        {
            // Removes every queued command with this id; the one running now is not affected.
            _commandQueue.RemoveAll(c => c.SubjectId == id);
            RefreshUpcomingCommands();
            OnCommandCountChanged?.Invoke();
        }

        /// <summary>
        /// Clears the CommandQueue of all current commands
        /// </summary>
        public void Clear()
        {
            _commandQueue.Clear();
            UpcomingCommands.Clear();
            OnCommandCountChanged?.Invoke();
        }
        
        /// <summary>
        /// Counts all commands left in the queue and 1 if currently running which have the passed id
        /// </summary>
        /// <param name="id">The id to search for</param>
        /// <returns></returns>
        public int NumCommandsWithId(string id)
        {
            // Counts queued matches plus one if the running command has the same id, so a queue of
            // two "a" with "a" running gives 3.
            int amt = _commandQueue.FindAll(com => com.SubjectId == id).Count;
            if (CurrentCommand != null && CurrentCommand.SubjectId == id)
            {
                amt++;
            }
            return amt;
        }
        
        /// <summary>
        /// Checks if there are any commands with a passed id
        /// </summary>
        /// <param name="id">the id to look for</param>
        /// <returns>If there are any commands with a passed id</returns>
        public bool Contains(string id)
        {
            // Unlike NumCommandsWithId, the running command is not checked.
            return _commandQueue.Any(command => command.SubjectId == id);
        }

        private void RefreshUpcomingCommands()
        {
            UpcomingCommands.Clear();
            foreach (ICommand command in _commandQueue)
            {
                UpcomingCommands.Add(command.SubjectId);
            }
        }

        /// <summary>
        /// Gets all the commands IDs from the command queue
        /// </summary>
        /// <returns>The list of commands</returns>
        public List<string> GetAllUpcomingCommands()
        {
            return _commandQueue.ConvertAll(command => command.SubjectId);
        }

        /// <summary>
        /// Removes the commands at the index from the command queue
        /// </summary>
        /// <param name="index">Index doesn't include current command</param>
        public void RemoveCommandAtIndex(int index)
        {
            // Index 0 is the next waiting command; an index outside the queue throws.
            _commandQueue.RemoveAt(index);
            RefreshUpcomingCommands();
            OnCommandCountChanged?.Invoke();
        }
    }
}
