using System;
using System.Globalization;
namespace Obtarel.Pmu.Data.Partitioning
{
    public class CounterPartitionKey : IEquatable<CounterPartitionKey>, IPartitionKey
    {
        private readonly int _pmuId;
        private readonly bool _createIfNeeded;
        private readonly bool _stateless;
        private string _name;

        public int PmuId
        {
            get { return _pmuId; }
        }

        public bool CreateIfNeeded {
            get { return _createIfNeeded; }
        }

        public bool IsStateless {
            get { return _stateless; }
        }

        public CounterPartitionKey(int pmuId, bool createIfNeeded, bool stateless = false) {
            _pmuId = pmuId;
            _createIfNeeded = createIfNeeded;
        _stateless = stateless;
        }

        public CounterPartitionKey Stateless(bool isStateless) {
            return isStateless == IsStateless ? this : new CounterPartitionKey(PmuId, CreateIfNeeded, isStateless);
        }

        public CounterPartitionKey(int pmuId) :this(pmuId,false,false)
        {
        }

        public string Name
        {
            get { _name = _name ?? GetName();
                return _name; }
        }
        /// <summary>
        /// Get partition name (database name)
        /// Standard CMAP or virtual CMPV
        /// </summary>
        protected string GetName() {
            var pmuSerie = (PmuId>>16) & 0xFFFF;
            if (pmuSerie == 0) {
                return string.Format("{0}{1:00000}", DatabaseNamePrefix, PmuId);
            }
            var pmuId = (PmuId) & 0xFFFF;
            return string.Format("{0}{1:00000}_{2:00000}",DatabaseNameVirtualPrefix, pmuId, pmuSerie);
        }

        public static string DatabaseNamePrefix
        {
#if DEBUG
            get { return "ALVEDEX_CMAP"; }
#else
            get { return "ALVEDEX_CMAP"; }
#endif
        }

        public static string DatabaseNameVirtualPrefix
        {
#if DEBUG
            get { return "ALVEDEX_CMPV"; }
#else
            get { return "ALVEDEX_CMPV"; }
#endif
        }

        public static CounterPartitionKey FromName(string name)
        {
            if (name.IsNullOrEmpty()) return null;
            //Check virtual prefix 
            if (name.StartsWith(DatabaseNameVirtualPrefix, StringComparison.Ordinal)) {
                if (name.Length < 11+ DatabaseNameVirtualPrefix.Length) return null; //ALVEDEX_CMPV{XXXXX}_{99999}
                name = name.Substring(DatabaseNameVirtualPrefix.Length); //remove prefix
                var pmuId = ushort.Parse(name.Substring(0, 5), NumberStyles.Integer);
                name = name.Substring(6);
                var pmuSerie = ushort.Parse(name.Substring(0, 5), NumberStyles.Integer);
                return new CounterPartitionKey((pmuSerie<<16) | pmuId);
            }
            if (name.StartsWith(DatabaseNamePrefix, StringComparison.Ordinal)) {
                if (name.Length < 5 + DatabaseNamePrefix.Length) return null; //ALVEDEX_CMAP{XXXXX}
                name = name.Substring(DatabaseNamePrefix.Length); //remove prefix
                var pmuId = int.Parse(name.Substring(0, 5), NumberStyles.Integer);
                return new CounterPartitionKey(pmuId);
            }
            return null;
        }

        public bool Equals(CounterPartitionKey other)
        {
            if (other is null) return false;
            return _pmuId == other._pmuId && _stateless == other._stateless;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CounterPartitionKey);
        }
            

        public override int GetHashCode()
        {
            unchecked
            {
                var res = 47566457;
                res = res + 123245179 * _pmuId;
                return res;
            }
                
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
