/*
 * Carries sets of integer keys, one set per repository kind (devices, measurement groups,
 * measurement setups, pending changes, C37 settings), telling the receiver which cached entries to
 * drop. Each set is created empty along with the message and has no setter, so senders add keys to
 * it and deserialization fills the same instance.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 23 )]
    public class MustInvalidateRepoCacheDTO : IInterProcMessage
    {
        /// <summary>
        /// A HashSet ignores duplicates, so adding the same id twice still sends it only once.
        /// </summary>
        private readonly HashSet<int> _pmuDeviceRepo = new HashSet<int> ();
        private readonly HashSet<int> _measGroupRepo = new HashSet<int> ();
        private readonly HashSet<int> _measSetupRepo = new HashSet<int> ();
        private readonly HashSet<int> _pendingChangesRepo = new HashSet<int> ();
        private readonly HashSet<int> _c37settingsRepo = new HashSet<int> ();

        [ProtoMember ( 1 )]
        public HashSet<int> PmuDeviceRepo {
            get { return _pmuDeviceRepo; }
        }

        [ProtoMember ( 2 )]
        public HashSet<int> MeasGroupRepo {
            get { return _measGroupRepo; }
        }

        [ProtoMember ( 3 )]
        public HashSet<int> MeasSetupRepo {
            get { return _measSetupRepo; }
        }

        [ProtoMember ( 4 )]
        public HashSet<int> PendingChangesRepo {
            get { return _pendingChangesRepo; }
        }

        [ProtoMember ( 5 )]
        public HashSet<int> C37SettingsRepo {
            get { return _c37settingsRepo; }
        }
    }
}
