/*
 * Wraps an ICommandManager around direct execution: a single shared instance forwards each command
 * straight to its own Execute and reports a permanently empty history to callers. The protected
 * raiser methods give subclasses a way to fire the events, but nothing in this class calls them.
 */
using System;
using System.ComponentModel;

namespace Obtarel.Commands
{
    public class DummyCommandManager : ICommandManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once by the static constructor before any access, so every caller of Instance
        /// gets this same object.
        /// </summary>
        private static readonly DummyCommandManager _instance;

        static DummyCommandManager()
        {
            _instance = new DummyCommandManager();
        }

        /// <summary>
        /// Typed as ICommandManager, so callers reach only the interface members and not the
        /// INotifyPropertyChanged side.
        /// </summary>
        public static ICommandManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Runs the command synchronously in the caller's thread, and a null commmand throws
        /// NullReferenceException here; neither ExecuteStarted nor ExecuteDone is raised around it.
        /// </summary>
        public void Execute(ICommand commmand)
        {
            // Just execute the command without adding it to the history
            commmand.Execute();
        }

        public void Undo()
        {
            // No-op
        }

        public void Redo()
        {
            // No-op
        }

        public bool CanUndo
        {
            get { return false; }
        }

        public bool CanRedo
        {
            get { return false; }
        }

        /// <summary>
        /// Each raiser uses the null-conditional call, so firing with no subscribers does nothing.
        /// </summary>
        protected virtual void OnCommandStackChanged()
        {
            CommandStackChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CommandStackChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnUndoStarted()
        {
            UndoStarted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UndoStarted;

        protected virtual void OnUndoDone()
        {
            UndoDone?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UndoDone;

        protected virtual void OnRedoStarted()
        {
            RedoStarted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RedoStarted;

        protected virtual void OnRedoDone()
        {
            RedoDone?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RedoDone;

        protected virtual void OnExecuteStarted()
        {
            ExecuteStarted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ExecuteStarted;

        protected virtual void OnExecuteDone()
        {
            ExecuteDone?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ExecuteDone;

        /// <summary>
        /// Nothing to validate because no command is ever stored.
        /// </summary>
        public void ValidateUndoStack()
        {
            // No-op
        }

        public string UndoCommandDescription
        {
            get { return string.Empty; }
        }

        public string RedoCommandDescription
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Always null, since Execute keeps no reference to the commands it runs.
        /// </summary>
        public ICommand LastAddedCommand
        {
            get { return null; }
        }

        public void Clear()
        {
            // No-op
        }
    }
}
