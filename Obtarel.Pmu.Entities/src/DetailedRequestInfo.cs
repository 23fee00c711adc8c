/*
 * Pairs a PMU id with a range of uint values as an immutable value that can serve as a dictionary
 * or set key. Equality and hashing both combine the id with the range's own Equals and
 * GetHashCode, so two requests match only when both parts match.
 */
using System;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public class DetailedRequestInfo : IEquatable<DetailedRequestInfo>
    {
        private readonly int _pmuId;
        private readonly Range<uint> _range;

        public int PmuId
        {
            get { return _pmuId; }
        }
        public Range<uint> Range
        {
            get { return _range; }
        }

        public DetailedRequestInfo(int pmuId, Range<uint> range)
        {
            _pmuId = pmuId;
            _range = range;
        }

        public bool Equals(DetailedRequestInfo other)
        {
            if (other == null) return false;
            return _pmuId == other._pmuId && _range.Equals(other._range);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DetailedRequestInfo);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing under a
            // checked build, so any id and range hash give a result.
            unchecked
            {
                int hash = 17;
                hash = hash*31 + _pmuId;
                hash = hash*31 + _range.GetHashCode();
                return hash;
            }
        }
    }
}
