/*
 * Animates a spinner in a single console cell, overwriting that cell on each Turn call.
 */
using System;

namespace Obtarel.ConsoleExt
{
    public class ConsoleSpinner
    {
        static readonly char[] _char = new[] { '/', '-', '\\', '|' };
        volatile int _counter;
        public void Turn()
        {
            Console.Write(GetNextTurn());
            Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
        }

        public char GetNextTurn()
        {
            _counter++;
            // The counter is incremented before indexing, so the first call returns '-' rather
            // than '/'.
            return _char[_counter % 4];
        }
    }
}
