/*
 * Describes a named state with a progress value. The immutable implementation's ToString returns
 * the name alone.
 */
using System;
using Obtarel.Extensions;

namespace Obtarel.Async
{
    public interface IStateInfo
    {
        string Name { get; }

        decimal Progress { get; }        
    }

    public class StateInfo : IStateInfo
    {
        private readonly string _name;
        private readonly decimal _stateProgress;

        /// <summary>
        /// Progress defaults to 0 and is passed through LimitTo with the bounds 0 and 100 before it
        /// is stored.
        /// </summary>
        public StateInfo(string name, decimal stateProgress = 0)
        {
            _name = name;
            _stateProgress = stateProgress.LimitTo(0, 100);
        }

        public string Name
        {
            get { return _name; }
        }

        public decimal Progress
        {
            get { return _stateProgress; }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
