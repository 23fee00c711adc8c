/*
 * Wraps a list of Prony modes for data contract serialization, exposes the list read-only and
 * offers one shared empty instance.
 */
using System.Runtime.Serialization;

namespace Obtarel.Pmu.Entities
{
    [DataContract]
    public class ModeList
    {
        [DataMember(Order = 1)]
        private readonly System.Collections.Generic.List<PronyMode> _modes;

        public System.Collections.Generic.IReadOnlyList<PronyMode> Modes {
            get => this._modes;
        }

        /// <summary>
        /// Every call to Empty returns this same instance.
        /// </summary>
        private static readonly ModeList _empty = new ModeList(new System.Collections.Generic.List<PronyMode>());

        public static ModeList Empty()
        {
            return _empty;
        }

        /// <summary>
        /// _modes stays null until the serializer fills it.
        /// </summary>
        [System.Obsolete("Serialization only")]
        public ModeList() { }

        /// <summary>
        /// The caller's list is stored directly, so later changes to that list show through Modes.
        /// </summary>
        public ModeList(System.Collections.Generic.List<PronyMode> modes)
        {
            this._modes = modes;
        }
    }
}
