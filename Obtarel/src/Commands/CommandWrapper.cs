/*
 * Forwards each ICommand member to the command a subclass returns from Instance, so a subclass can
 * wrap another command and override only the virtual members it changes.
 */
using System.Diagnostics;

namespace Obtarel.Commands
{
    public abstract class CommandWrapper : ICommand
    {
        /// <summary>
        /// Read again on every call, so a subclass may return a different command between calls.
        /// </summary>
        protected abstract ICommand Instance { get; }

        public virtual string Name
        {
            [DebuggerStepThrough]
            get { return Instance.Name; }
        }

        [DebuggerStepThrough]
        public virtual bool Execute()
        {
            return Instance.Execute();
        }

        [DebuggerStepThrough]
        public virtual void Undo()
        {
            Instance.Undo();
        }

        [DebuggerStepThrough]
        public virtual void Redo()
        {
            Instance.Redo();
        }

        public virtual bool CanUndo
        {
            [DebuggerStepThrough]
            get { return Instance.CanUndo; }
        }
    }
}
