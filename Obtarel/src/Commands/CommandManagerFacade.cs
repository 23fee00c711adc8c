/*
 * Forwards every undo/redo operation and query to one inner ICommandManager that can be replaced
 * at runtime, so callers can hold a single object while the active manager changes. One lock
 * serializes switching with every forwarded call, so a manager is never swapped in the middle of
 * an operation. Only the inner manager's CommandStackChanged and PropertyChanged events are
 * relayed; the Started and Done events come from the facade itself, raised around each forwarded
 * call. Switching detaches from the old manager, attaches to the new one and raises change
 * notifications so that bound views re-read CanUndo and CanRedo.
 */
namespace Obtarel.Commands
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// A CommandManager that wraps an other CommandManager.
    /// It is used to allow switching CommandManagers.
    /// </summary>
    public class CommandManagerFacade : ICommandManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Never null after construction, because a null argument to UseCommandManager is replaced
        /// by DummyCommandManager.Instance.
        /// </summary>
        private ICommandManager _manager;

        /// <summary>
        /// The lock is held across each forwarded call, including any events the inner manager
        /// raises during that call, so another thread reading a property of this facade waits until
        /// the call returns.
        /// </summary>
        private readonly object _switchLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandManagerFacade"/> class.
        /// Initializes it with an empty command manager.
        /// </summary>
        public CommandManagerFacade()
        {
            // Runs the same switch path as any later change, so the relay handlers are attached
            // from the start.
            UseEmptyCommandManager();
        }

        /// <summary>
        /// Uses the given command manager.
        /// </summary>
        /// <param name="manager">The manager.</param>
        public void UseCommandManager(ICommandManager manager)
        {
            if (manager == null)
            {
                // A null argument is routed to DummyCommandManager.Instance, which re-enters this
                // method with a non-null value, so the switch below runs once per call.
                UseEmptyCommandManager();
                return;
            }

            lock (_switchLock)
            {
                // The null check covers the first call from the constructor. On later calls, the
                // old manager's handlers are detached so it no longer reaches this facade's
                // listeners. Passing the current manager again detaches and reattaches, leaving
                // exactly one subscription.
                if (_manager != null)
                {
                    _manager.CommandStackChanged -= _manager_CommandStackChanged;
                    _manager.PropertyChanged -= _manager_PropertyChanged;
                }

                _manager = manager;

                _manager.CommandStackChanged += _manager_CommandStackChanged;
                _manager.PropertyChanged += _manager_PropertyChanged;

                // force an update... so other can stay in sync
                OnCommandStackChanged();
                // Listeners receive CommandStackChanged twice on a switch: first with this facade
                // as sender, then relayed with the new inner manager as sender, matching how
                // relayed changes arrive later.
                _manager_CommandStackChanged(_manager, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the <see cref="CommandStackChanged" /> event and also raises a PropertyChanged event for the CanUndo and CanRedo properties. 
        /// </summary>
        protected virtual void OnCommandStackChanged()
        {
            // The CanUndo and CanRedo notifications tell bindings to re-read both values, which
            // after a switch come from the new manager.
            CommandStackChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged("CanUndo");
            OnPropertyChanged("CanRedo");
        }

        /// <summary>
        /// Handles the PropertyChanged event of the _manager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void _manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is kept, but the sender becomes this facade rather than the inner
            // manager.
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Uses an empty command manager.
        /// </summary>
        public void UseEmptyCommandManager()
        {
            UseCommandManager(DummyCommandManager.Instance);
        }

        /// <summary>
        /// Handles the CommandStackChanged event of the _manager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void _manager_CommandStackChanged(object sender, EventArgs e)
        {
            // Unlike the property relay, this keeps the inner manager as sender, so handlers
            // cannot rely on the sender being this facade.
            CommandStackChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Executes the specified command.
        /// </summary>
        /// <param name="commmand">The command.</param>
        public void Execute(ICommand commmand)
        {
            lock (_switchLock)
            {
                try
                {
                    // These are the facade's own events: the inner manager's ExecuteStarted and
                    // ExecuteDone are not relayed, so subscribers here see one pair per call,
                    // whichever manager is active. ExecuteDone fires in the finally block even if
                    // the inner Execute throws.
                    OnExecuteStarted();
                    _manager.Execute(commmand);
                }
                finally
                {
                    OnExecuteDone();
                }
            }
        }

        /// <summary>
        /// Undoes the last command.
        /// </summary>
        public void Undo()
        {
            lock (_switchLock)
            {
                try
                {
                    OnUndoStarted();
                    // Exceptions from the inner Undo pass through to the caller after UndoDone has
                    // been raised.
                    _manager.Undo();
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
            lock (_switchLock)
            {
                try
                {
                    OnRedoStarted();
                    // Wraps the call the same way as Undo: RedoDone is raised in the finally
                    // block, and any exception from the inner Redo propagates.
                    _manager.Redo();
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
                lock (_switchLock)
                {
                    // The value is read under the switch lock, so it comes from the current
                    // manager and never from one being replaced.
                    return _manager.CanUndo;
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
                lock (_switchLock)
                {
                    return _manager.CanRedo;
                }
            }
        }

        /// <summary>
        /// Occurs when the command stack chnaged.
        /// </summary>
        public event EventHandler CommandStackChanged;

        /// <summary>
        /// Occurs when a property of the objects changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Removes every command form the undo stack that can no longer be undone.
        /// Fires CommandStackChanged.
        /// </summary>
        public void ValidateUndoStack()
        {
            lock (_switchLock)
            {
                // Any CommandStackChanged raised by the inner manager reaches this facade's
                // listeners through the relay handler while the lock is still held.
                _manager.ValidateUndoStack();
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
                lock (_switchLock)
                {
                    // The text is produced entirely by the inner manager; the facade adds no
                    // formatting.
                    return _manager.UndoCommandDescription;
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
                lock (_switchLock)
                {
                    return _manager.RedoCommandDescription;
                }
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
                lock (_switchLock)
                {
                    // May be null; the CommandManager implementation returns null when its undo
                    // stack is empty.
                    return _manager.LastAddedCommand;
                }
            }
        }

        /// <summary>
        /// Removes all the commands the CommandManager.
        /// Fires CommandStackChanged.
        /// </summary>
        public void Clear()
        {
            lock (_switchLock)
            {
                // The facade raises nothing itself here; listeners are notified only through the
                // relayed CommandStackChanged of the inner manager.
                _manager.Clear();
            }
        }

        /// <summary>
        /// Occurs when an undo is performed.
        /// </summary>
        public event EventHandler UndoStarted;

        /// <summary>
        /// Raises the <see cref="E:UndoStarted" /> event using defaults.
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
        /// Raises the <see cref="E:UndoDone" /> event using defaults.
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
        /// Raises the <see cref="E:RedoStarted" /> event using defaults.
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
        /// Raises the <see cref="E:RedoDone" /> event using defaults.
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
        /// Raises the <see cref="E:ExecuteStarted" /> event using defaults.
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
        /// Raises the <see cref="E:ExecuteDone" /> event using defaults.
        /// </summary>
        protected void OnExecuteDone()
        {
            if (ExecuteDone != null)
            {
                ExecuteDone(this, EventArgs.Empty);
            }
        }
    }
}
