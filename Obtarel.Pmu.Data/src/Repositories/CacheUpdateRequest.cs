/*
 * Groups the inputs of a cache update for one device: the requested device sets and time ranges,
 * the cached blocks that already exist, and the blocks to be added. RequestInfo builds its device
 * set either from a plain list or from generator settings. The two key structs give value equality
 * and hashing for cached blocks, so they can serve as dictionary or set keys. One key compares
 * only quantity code and block address, and the other also compares time quality.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Data.Caching;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    public class CacheUpdateRequest
    {
        private readonly int _pmuId;
        private readonly List<RequestInfo> _requestedRanges;
        private readonly List<CachedBlock> _existingBlocks;
        private readonly List<CachedBlock> _newBlocks; 

        
        
        public int PmuId
        {
            get { return _pmuId; }
        }

        public List<RequestInfo> RequestedRanges
        {
            get { return _requestedRanges; }
        }

        public List<CachedBlock> ExistingBlocks
        {
            get { return _existingBlocks; }
        }

        public List<CachedBlock> NewBlocks
        {
            get { return _newBlocks; }
        }

       

        /// <summary>
        /// Stores the four arguments as given. The lists are kept by reference, so later changes
        /// the caller makes to them show through these properties.
        /// </summary>
        public CacheUpdateRequest(int pmuId, List<CachedBlock> existing, List<CachedBlock> newBlocks,
                                  List<RequestInfo> requestedRanges)
        {
            _pmuId = pmuId;
            _newBlocks = newBlocks;
            _existingBlocks = existing;
            _requestedRanges = requestedRanges;
        }

        
    }

    public class RequestInfo
    {
        private readonly HashSet<int> _devices;
        private readonly Range<long> _timeRange;

        

        public HashSet<int> Devices
        {
            get { return _devices; }
        }

        public Range<long> TimeRange
        {
            get { return _timeRange; }
        }

        

        

        public RequestInfo(IEnumerable<int> devices, Range<long> timerange)
        {
            // Copying into a HashSet drops duplicates: devices 3, 5, 3 give the set {3, 5}.
            _devices = new HashSet<int>(devices);
            _timeRange = timerange;
            
        }

        public RequestInfo(Range<long> timerange, TrendDataGeneratorSettings generatorSettings)
        {
            _devices = new HashSet<int>(generatorSettings.Devices);
            // A RefPmu of 0 counts as none and is not added. Any other RefPmu joins the device
            // set, and one already listed adds nothing: devices {3, 5} with RefPmu 5 stay {3, 5}.
            if (generatorSettings.RefPmu != 0)
            {
                _devices.Add(generatorSettings.RefPmu);
            }
           
            
            _timeRange = timerange;
        }
    }

    /// <summary>
    /// Compares only quantity code and block address, so two blocks that differ just in time
    /// quality are equal here, unlike with CachedBlockKey.
    /// </summary>
    internal struct CachedBlockInfoAnyGps : IEquatable<CachedBlockInfoAnyGps>
    {
        public readonly long QuantityCode;
        public readonly int BlockAddress;

        public CachedBlockInfoAnyGps(long code, int address)
        {
            QuantityCode = code;
            BlockAddress = address;
        }


        public bool Equals(CachedBlockInfoAnyGps other)
        {
            return BlockAddress == other.BlockAddress && QuantityCode == other.QuantityCode;
        }

        public override bool Equals(object obj)
        {
            // Anything that is not this struct, including null, compares unequal.
            return obj is CachedBlockInfoAnyGps && Equals((CachedBlockInfoAnyGps)obj);
        }

        public override int GetHashCode()
        {
            // Multiply-and-add hash combine; unchecked lets the products wrap around instead of
            // throwing when overflow checking is on.
            unchecked {
                int hash = 876525539;
                hash = hash * 47564471 + QuantityCode.GetHashCode();
                hash = hash * 47564471+BlockAddress;
                return hash;
            }
        }

        public override string ToString()
        {
            // X16 prints the code as 16 hex digits: code 255 with address 7 gives
            // CachedBlkInfo:Q00000000000000FF,Addr7.
            return string.Format("CachedBlkInfo:Q{0:X16},Addr{1}", QuantityCode,BlockAddress);
        }
    }


    /// <summary>
    /// Full key of a cached block: the same quantity code and address with a different time quality
    /// give a different key.
    /// </summary>
    internal struct CachedBlockKey: IEquatable<CachedBlockKey>
    {
        public readonly long QuantityCode;
        public readonly int BlockAddress;
        public readonly byte TimeQuality;

        public CachedBlockKey(long code, int address, byte timequality)
        {
            QuantityCode = code;
            BlockAddress = address;
            TimeQuality = timequality;
        }


        public bool Equals(CachedBlockKey other)
        {
            return BlockAddress == other.BlockAddress 
                   && QuantityCode == other.QuantityCode
                   && TimeQuality == other.TimeQuality;
        }

        public override bool Equals(object obj)
        {
            return obj is CachedBlockKey && Equals((CachedBlockKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 876525539;
                hash = hash * 47566511 + QuantityCode.GetHashCode();
                hash = hash * 47566511 + BlockAddress;
                // Time quality is folded in last, so keys that differ only in it still hash
                // differently in most cases.
                hash = hash * 47566511 + TimeQuality;
                return hash;
            }
        }
    }
}
