/*
 * A named, reversible action: Execute runs it first and reports success as a bool, after which
 * Undo and Redo move its effect back and forth.
 */
namespace Obtarel.Commands
{
  public interface ICommand
  {
    string Name { get; }

    /// <summary>
    /// Execute the command
    /// </summary>
    /// <returns>Returns true if everything is done like expected otherwise false</returns>
    bool Execute();

    /// <summary>
    /// Undo the command if possible. If it is not possible <see cref="CanUndo"/> should return false.
    /// </summary>
    void Undo();

    /// <summary>
    /// Redo the command if possible.
    /// </summary>
    void Redo();

    /// <summary>
    /// Determines if the selected command can be undone or not.
    /// </summary>
    bool CanUndo { get; }
  }
}
