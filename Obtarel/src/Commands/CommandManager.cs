/*
 * Keeps an undo stack and a redo stack of commands and moves commands between them as they are
 * executed, undone and redone, guarding every read and change with one lock. Execute pushes a
 * command only when it reports success and always empties the redo stack. Undo moves the top
 * command to the redo stack if it can still be undone, then trims non-undoable commands from the
 * top; Redo moves a command back. Each operation raises its Started and Done events around the
 * work, with Done in a finally block, and every stack change raises CommandStackChanged plus
 * PropertyChanged for CanUndo and CanRedo. Handlers run while the lock is held.
 */
namespace Obtarel.Commands
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using log4net;

    /// <summary>
    /// Implementation of the command manager with undo/redo capabilities.
    /// </summary>
    public class CommandManager : ICommandManager, INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommandManager));

        /// <summary>
        /// The top of _undoCommands is the most recent undoable command; the top of _redoCommands
        /// is the most recently undone one.
        /// </summary>
        private Stack<ICommand> _undoCommands = new Stack<ICommand>();
        private Stack<ICommand> _redoCommands = new Stack<ICommand>();

        /// <summary>
        /// Monitor locks are reentrant, so an event handler raised inside a locked section may call
        /// back into this manager on the same thread, while other threads wait until the operation
        /// and its handlers finish.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Executes the specified command.
        /// </summary>
        /// <param name="commmand">The command to execute.</param>
        public void Execute(ICommand commmand)
        {
            // The name is read before locking, so a null command throws NullReferenceException
            // here, before any event fires.
            var name = commmand.Name;
            Log.Debug("Executing command: ",name," STARTED");
            lock (_syncLock)
            {
                try
                {
                    OnExecuteStarted();
                    // A command whose Execute returns false is not recorded and cannot be undone.
                    // The redo stack is still cleared below, so a command that reports failure
                    // also ends any pending redo chain.
                    if (commmand.Execute())
                    {
                        _undoCommands.Push(commmand);
                    }

                    // Clearing redo keeps history linear: after undoing B and then executing C, B
                    // can no longer be redone.
                    _redoCommands.Clear();
                    OnCommandStackChanged();
                }
                finally
                {
                    // ExecuteDone fires even when Execute throws. In that case both stacks are
                    // left unchanged and no CommandStackChanged is raised.
                    OnExecuteDone();
                }
                
            }
            Log.Debug("Executing command: ", name, " DONE");
        }

        /// <summary>
        /// Undoes the last command.
        /// </summary>
        public void Undo()
        {
            lock (_syncLock)
            {
                try
                {
                    OnUndoStarted();
                    // Pop throws InvalidOperationException on an empty stack, so callers should
                    // check CanUndo first; UndoDone still fires through the finally block.
                    var command = _undoCommands.Pop();
                    // A popped command that can no longer be undone is dropped rather than moved
                    // to the redo stack. If command.Undo throws, the command has already left the
                    // undo stack and is not pushed to redo.
                    if (command.CanUndo)
                    {
                        command.Undo();
                        _redoCommands.Push(command);
                    }

                    // Trims any further non-undoable commands now on top and raises
                    // CommandStackChanged, which Undo does not raise separately.
                    ValidateUndoStack();
                }
                finally
                {
                    OnUndoDone();
                }
            }
        }

        /// <summary>
        /// Redoes the last undone command.
        /// </summary>
        public void Redo()
        {
            lock (_syncLock)
            {
                try
                {
                    OnRedoStarted();
                    // As in Undo, an empty redo stack makes Pop throw InvalidOperationException,
                    // and RedoDone still fires.
                    var command = _redoCommands.Pop();
                    // The redone command goes back onto the undo stack without a CanUndo check. If
                    // Redo throws, the command has already left the redo stack and is not pushed
                    // anywhere.
                    command.Redo();
                    _undoCommands.Push(command);
                    OnCommandStackChanged();
                }
                finally
                {
                    OnRedoDone();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can undo.
        /// </summary>
        /// <value><c>true</c> if this instance can undo; otherwise, <c>false</c>.</value>
        public bool CanUndo
        {
            get
            {
                lock (_syncLock)
                {
                    return _undoCommands.Count > 0;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can redo.
        /// </summary>
        /// <value><c>true</c> if this instance can redo; otherwise, <c>false</c>.</value>
        public bool CanRedo
        {
            get
            {
                lock (_syncLock)
                {
                    return _redoCommands.Count > 0;
                }
            }
        }

        /// <summary>
        /// Gets the undo command description.
        /// </summary>
        /// <value>The undo command description.</value>
        public string UndoCommandDescription
        {
            get
            {
                lock (_syncLock)
                {
                    // A missing top command and a null Name both become an empty string before
                    // formatting, so the text is never built from null.
                    string undoText = null;
                    if (_undoCommands.Count > 0)
                        undoText= _undoCommands.Peek().Name;
                    undoText = undoText ?? string.Empty;
                    return GetLocalizedUndoText(undoText);
                }
            }
        }

        /// <summary>
        /// Gets the redo command description.
        /// </summary>
        /// <value>The redo command description.</value>
        public string RedoCommandDescription
        {
            get
            {
                lock (_syncLock)
                {
                    // Mirrors UndoCommandDescription, using the top of the redo stack and the redo
                    // menu text.
                    string redoText = null;
                    if (_redoCommands.Count > 0)
                        redoText = _redoCommands.Peek().Name;
                    redoText = redoText ?? string.Empty;
                    return GetLocalizedRedoText(redoText);
                }
            }
        }

        /// <summary>
        /// Occurs when the command stack chnaged.
        /// </summary>
        public event EventHandler CommandStackChanged;

        /// <summary>
        /// Removes every command form the undo stack that can no longer be undone.
        /// Fires CommandStackChanged.
        /// </summary>
        public void ValidateUndoStack()
        {
            lock (_syncLock)
            {
                // Only the top is examined, and trimming stops at the first command that can still
                // be undone, so a non-undoable command beneath it stays. With A (undoable), B
                // (not), C (not) and C on top, C and B are removed and A stays.
                while (_undoCommands.Count > 0 && !_undoCommands.Peek().CanUndo)
                {
                    _undoCommands.Pop();
                }
                // CommandStackChanged is raised even when nothing was removed.
                OnCommandStackChanged();
            }
        }

        /// <summary>
        /// Removes all the commands the CommandManager.
        /// Fires CommandStackChanged.
        /// </summary>
        public void Clear()
        {
            lock (_syncLock)
            {
                // Both stacks are emptied together and a single notification is raised.
                _undoCommands.Clear();
                _redoCommands.Clear();
                OnCommandStackChanged();
            }
        }

        /// <summary>
        /// Gets the last added command.
        /// </summary>
        /// <value>The last added command.</value>
        public ICommand LastAddedCommand
        {
            get
            {
                lock (_syncLock)
                {
                    // This is the top of the undo stack, so after an Undo it is the previous
                    // command, not the one just undone; commands whose Execute returned false
                    // never appear here.
                    if (_undoCommands.Count > 0)
                    {
                        return _undoCommands.Peek();
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Occurs when an undo is performed.
        /// </summary>
        public event EventHandler UndoStarted;

        /// <summary>
        /// Raises the <see cref="E:UndoStarted"/> event using defaults.
        /// </summary>
        protected void OnUndoStarted()
        {
            if (UndoStarted != null)
            {
                UndoStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when an undo is done.
        /// </summary>
        public event EventHandler UndoDone;

        /// <summary>
        /// Raises the <see cref="E:UndoDone"/> event using defaults.
        /// </summary>
        protected void OnUndoDone()
        {
            if (UndoDone != null)
            {
                UndoDone(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when an redo is performed.
        /// </summary>
        public event EventHandler RedoStarted;

        /// <summary>
        /// Raises the <see cref="E:RedoStarted"/> event using defaults.
        /// </summary>
        protected void OnRedoStarted()
        {
            if (RedoStarted != null)
            {
                RedoStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when an redo is done.
        /// </summary>
        public event EventHandler RedoDone;

        /// <summary>
        /// Raises the <see cref="E:RedoDone"/> event using defaults.
        /// </summary>
        protected void OnRedoDone()
        {
            if (RedoDone != null)
            {
                RedoDone(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when a command execute is performed.
        /// </summary>
        public event EventHandler ExecuteStarted;

        /// <summary>
        /// Raises the <see cref="E:ExecuteStarted"/> event using defaults.
        /// </summary>
        protected void OnExecuteStarted()
        {
            if (ExecuteStarted != null)
            {
                ExecuteStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when a comman execute is done.
        /// </summary>
        public event EventHandler ExecuteDone;

        /// <summary>
        /// Raises the <see cref="E:ExecuteDone"/> event using defaults.
        /// </summary>
        protected void OnExecuteDone()
        {
            if (ExecuteDone != null)
            {
                ExecuteDone(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when a property of the objects changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="E:CommandStackChanged"/> event using defaults.
        /// </summary>
        protected virtual void OnCommandStackChanged()
        {
            if (CommandStackChanged != null)
            {
                // PropertyChanged is raised only for CanUndo and CanRedo; listeners that show
                // UndoCommandDescription or RedoCommandDescription must refresh on
                // CommandStackChanged instead.
                CommandStackChanged(this, EventArgs.Empty);
            }
            OnPropertyChanged("CanUndo");
            OnPropertyChanged("CanRedo");
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string GetLocalizedUndoText(string txt)
        {
            // Trim removes whitespace left at either end of the formatted text, for example when
            // the inserted name is empty.
            return Resources.UndoMenuText.FormatWith(txt).Trim();
        }

        private string GetLocalizedRedoText(string txt)
        {
            // Uses the same formatting as the undo text, with the redo menu resource.
            return Resources.RedoMenuText.FormatWith(txt).Trim();
        }
    }
}
