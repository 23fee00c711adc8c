/*
 * Holds a serializable map from long keys to ModeList values under a ModeCacheKey. Equality and
 * hashing look only at Id, so two instances with the same key compare equal whatever their Modes
 * hold.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obtarel.Caching;

namespace Obtarel.Pmu.Entities
{
    [DataContract]
    public class ModeCacheData : IWithId<ModeCacheKey>, IEquatable<IWithId<ModeCacheKey>>
    {
        [DataMember(Order = 1)]
        public ModeCacheKey Id { get; set; }
        public bool Equals(IWithId<ModeCacheKey> other)
        {
            if ((object)other == null) return false;
            return Id == other.Id;
        }
        public override bool Equals(Object obj)
        {
            return Equals(obj as IWithId<ModeCacheKey>);
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        [DataMember(Order = 2)]
        public Dictionary<long, ModeList> Modes { get; } = new Dictionary<long, ModeList>();

        [Obsolete("Serialization only")]
        public ModeCacheData() { }

        public ModeCacheData(ModeCacheKey id, Dictionary<long, ModeList> modes = null)
        {
            Id = id;
            Modes = modes ?? new Dictionary<long, ModeList>();
        }

        public ModeCacheData Clone()
        {
            // The new dictionary starts with the same entries, so adding or removing keys on the
            // clone leaves this instance's Modes unchanged. The ModeList values are put in as they
            // are, with no clone of their own.
            return new ModeCacheData(Id, modes: new Dictionary<long, ModeList>(Modes));
        }
    }
}
