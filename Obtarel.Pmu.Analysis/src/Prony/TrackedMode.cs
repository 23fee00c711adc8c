/*
 * Holds an id, a mode and an active flag as an immutable value; ToString prints only the id and
 * mode.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Prony
{
    public struct TrackedMode
    {
        private readonly int _id;
        private readonly bool _isActive;
        private readonly PronyMode _mode;

        public int Id => _id;

        public bool IsActive => _isActive;

        public PronyMode Mode => _mode;

        public TrackedMode(int id, PronyMode mode, bool isactive)
        {
            _id = id;
            _mode = mode;
            _isActive = isactive;
        }

        public override string ToString()
        {
            return $"Id:{Id}/Mode:{Mode}";
        }
    }
}
