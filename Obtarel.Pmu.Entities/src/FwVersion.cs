/*
 * Models a firmware version as an immutable value with a 64-bit packed form and a cached display
 * string. The constructor folds the 0x8000 bit of the program version into the unofficial flag;
 * ToInt64 packs major into bits 32-47, bootloader into bits 16-31, program version into the low 15
 * bits and branch flags from bit 48 up, and FromInt64 reverses this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;

// ReSharper disable once CheckNamespace
namespace Obtarel.Pmu.Entities
{
    public class FwVersion : IFwVersion, IEquatable<IFwVersion>
    {
        private readonly ushort _major;
        private readonly ushort _bootloader;
        private readonly ushort _mainfw;
        private readonly bool _unofficial;
        // ReSharper disable once InconsistentNaming
        private readonly string _branch;
        private string _versionString;
        /// <summary>
        /// Empty is all zeros, unofficial, on trunk, so it prints as "0(*)/trunk" and packs to
        /// 0x8000.
        /// </summary>
        private static readonly FwVersion _empty = new FwVersion(0, 0, 0, true, "trunk");
        public static FwVersion Empty => _empty;

        public ushort Major => _major;
        public ushort BootloaderFw => _bootloader;
        public ushort ProgramFw => _mainfw;
        public bool IsUnofficial => _unofficial;
        public string Branch => _branch;

        public override string ToString()
        {
            // Built once and cached; every field read is readonly, so the cache cannot go stale.
            // Example: program 100, unofficial, trunk, bootloader 5 gives "100(*)/trunk (bfw 5)";
            // bootloader 0 drops the suffix.
            if (_versionString == null)
            {
                string str = null;
                // for less ambiguity unofficial firmware is marked with '*'
                if (_unofficial)
                    str = $"{_mainfw}(*)/{_branch}";
                else
                    str = $"{_mainfw}/{_branch}";

                // determine if bootloader was provided
                if (_bootloader != 0)
                {
                    str += $" (bfw {_bootloader})";
                }

                _versionString = str;
            }
            return _versionString;
        }

        public FwVersion(ushort major, ushort bootloader, ushort mainfwver, bool isUnofficial, string branch = "trunk")
        {

            // for backwards compatibility - check if unofficial bit is left in firmware version
            if (mainfwver.AreBitsSet(0x8000)) isUnofficial = true;
            // Example: mainfwver 0x8064 becomes ProgramFw 100 with IsUnofficial true, so ProgramFw
            // fits in 15 bits and never collides with the flag bit in ToInt64.
            mainfwver = mainfwver.ClearBits(0x8000);

            _major = major;
            _bootloader = bootloader;
            _mainfw = mainfwver;
            _unofficial = isUnofficial;
            _branch = branch;
        }

        public bool Equals(IFwVersion other)
        {
            if (other == null) return false;
            return ProgramFw == other.ProgramFw &&
                   BootloaderFw == other.BootloaderFw &&
                   Major == other.Major &&
                   IsUnofficial == other.IsUnofficial &&
                   Branch == other.Branch;
        }

        public override bool Equals(object obj) => Equals(obj as IFwVersion);

        public override int GetHashCode()
        {
            // Branch takes part in Equals but not in the hash, which stays consistent because
            // equal versions still hash alike.
            int hash = 7;
            hash = hash * 31 + Major;
            hash = hash * 31 + BootloaderFw;
            hash = hash * 31 + ProgramFw;
            if (IsUnofficial) hash += 13;
            return hash;
        }

        public static long ToInt64(IFwVersion version)
        {
            // Example: major 2, bootloader 5, program 100, unofficial, branch "UAE" packs to
            // 0x0001000200058064.
            long res = ((long)version.Major << 32) | ((long)version.BootloaderFw << 16) | version.ProgramFw;
            if (version.IsUnofficial) res |= 0x8000;

            res |= GetFlagsFromBranchName(version.Branch);

            return res;
        }

        private static readonly List<KeyValuePair<long, string>> _branchFlags = InitBranchFlags().ToList();

        private static IEnumerable<KeyValuePair<long, string>> InitBranchFlags()
        {
            yield return new KeyValuePair<long, string>(0x0001000000000000, "UAE");
        }

        private static string GetBranchNameFromFlags(long flags)
        {
            // Only bits 48-55 count; the first entry whose bits are all present wins, and with no
            // match the default pair's null name falls back to "trunk".
            flags &= 0x00FF000000000000;
            return _branchFlags.FirstOrDefault(f => (f.Key & flags) == f.Key).Value ?? "trunk";
        }

        private static long GetFlagsFromBranchName(string branch)
        {
            branch = branch.ToLowerInvariant();
            // Case is ignored; a name not in the table, such as "trunk", yields the default key 0
            // and adds no flag bits.
            return _branchFlags.FirstOrDefault(f => (f.Value.ToLower() == branch)).Key;
        }

        /// <summary>
        /// Creates a representation of an firmware version from ulong representation. 
        /// The assumption is that FirmwareVersionMajor is in the third word from the right, while the BootloaderVersion is in the second word from the right.
        /// The highest word holds the branch flags.
        /// The lowest word contains FirmwareVersionMinor word while the last bit is used to determine whether the firmware is beta or released.
        /// </summary>
        public static FwVersion FromInt64(long val)
        {
            // Casting to ushort keeps only 16 bits of each shift, so branch flags above bit 47
            // never leak into major or bootloader.
            ushort m = (ushort) (val >> 32);
            ushort b = (ushort) (val >> 16);

            ushort mfw = (ushort)(val & 0x7FFF);
            bool unofficial = (val & 0x8000) > 0;

            var branch = GetBranchNameFromFlags(val);
            return new FwVersion(m, b, mfw, unofficial, branch);
        }

        public Version ToSimpleVersion()
        {
            return new Version(Major, BootloaderFw, ProgramFw);
        }
    }
}
