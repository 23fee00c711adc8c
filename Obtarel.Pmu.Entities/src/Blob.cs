/*
 * Wraps a text value and optional bytes, with a 64-bit FNV-1a hash of the text fixed at
 * construction. Equality first checks a nonzero stored Id, then falls back to comparing the text,
 * and the hash code keeps part of the stored hash.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text;
using log4net;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Stores small fixed-size values of any type (incl. binary), so that they can be reused by other objects.
    /// Normalizes data.
    /// </summary>
    public class Blob: IEquatable<Blob>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (Blob));

        public Int64 Id { get; protected set; }
        
        public string Value { get; protected set; }
        
        public Int64 Hash { get; protected set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Used for public access to Id
        /// </summary>
        public Int64 Key
        {
            get
            {
                // A zero Id marks an instance not yet stored, so Key refuses to hand it out.
                if (Id == 0)
                {
                    throw new InvalidOperationException("This is a transient instance; Id must be set first (by saving to db)");
                }
                return Id;
            }
        }

        [Browsable(false)]
        [Obsolete("Class is immutable, this ctor is used for serialization only", true)]
        public Blob() { }

        public Blob(string value, byte[] data)
        {
            // Null becomes empty, so CalculateHash never receives null.
            Value = value ?? "";
            Data = data;

            Hash = CalculateHash(Value);
        }

        public static Int64 CalculateHash(string read)
        {
            const ulong FNV_offset = 14695981039346656037;
            const ulong FNV_prime = 1099511628211;

            //no need to use System.Text.Encoding.Unicode.GetBytes(), just this simple method is magnitudes faster:
            ulong hash = FNV_offset;
            // FNV-1a over UTF-16 chars: each 16-bit char is XORed in whole, then the hash is
            // multiplied by the prime, which wraps modulo 2^64.
            for (int i = 0; i < read.Length; i++)
            {
                hash ^= read[i];
                hash *= FNV_prime;
            }
            // The cast keeps the bits, so hashes above long.MaxValue come out negative.
            return (long)hash;
        }


        #region Implementation of IEquatable<Blob>

        public bool Equals(Blob other)
        {
            if (other == null)
            {
                return false;
            }
            // Zero Id counts as unset, so unsaved blobs compare by Value only.
            if (Id != 0 && Id == other.Id)
            {
                return true;
            }
            return Value == other.Value;
        }

        #endregion

        public override bool Equals(object obj)
        {
            return Equals(obj as Blob);
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits of Hash.
            return (int)Hash; 
        }

    }
}
