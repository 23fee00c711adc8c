/*
 * Pushes commands onto undo and redo stacks and reports, for each direction, whether it is
 * available and its description. Raises started and done events around every execute, undo and
 * redo, plus stack-change and property-change notifications.
 */
using System;
using System.ComponentModel;

namespace Obtarel.Commands
{
  public interface ICommandManager : INotifyPropertyChanged
  {
    void Execute(ICommand commmand);

    void Undo();

    void Redo();

    bool CanUndo { get; }

    bool CanRedo { get; }

    void ValidateUndoStack();

    string UndoCommandDescription { get; }

    string RedoCommandDescription { get; }

    /// <summary>
    /// Returns the last added command to the stack or null.
    /// </summary>
    ICommand LastAddedCommand { get; }

    void Clear();

    event EventHandler CommandStackChanged;

    event EventHandler UndoStarted;

    event EventHandler UndoDone;

    event EventHandler RedoStarted;

    event EventHandler RedoDone;

    event EventHandler ExecuteStarted;

    event EventHandler ExecuteDone;
  }
}
