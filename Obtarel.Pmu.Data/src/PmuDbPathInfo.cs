/*
 * Names which PMU ids share one pair of SQL data and log folders, and serializes to XML with the
 * ids as a single comma-separated attribute. The comma string setter fills the id set and keeps
 * only ids from 1 to 65535. IsInvalid flags an empty set or any out-of-range id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Obtarel.Extensions;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Data {
    public class PmuDbPathInfo {
        private readonly HashSet<int> _pmus = new HashSet<int>();
        private static readonly CommaSeparatedIntListSerializer _pmuListSerializer = new CommaSeparatedIntListSerializer(true);

        /// <summary>
        /// Builds a new placeholder on every call. Its id 0 fails IsPmuIdValid, so IsInvalid is
        /// true for it.
        /// </summary>
        public static PmuDbPathInfo Invalid {
            get {
                return new PmuDbPathInfo() {
                    PmuList = {0},
                    SqlDataPath = @"\path-to-sql-data-file\end-with-backslash\",
                    SqlLogPath = @"\path-to-sql-data-file\end-with-backslash\"
                };
            }
        }

        public bool IsInvalid {
            get {
                return _pmus.Count == 0 || _pmus.Any(id => !IsPmuIdValid(id));
            }
        }

        private static bool IsPmuIdValid(int id) {
            return id > 0 && id <= 0xffff;
        }

        /// <summary>
        /// Ids added directly here skip the range filter the string setter applies, but IsInvalid
        /// still reports them.
        /// </summary>
        [XmlIgnore]
        public HashSet<int> PmuList {
            get { return _pmus; }
        }
            
        [XmlAttribute]
        public string PmuListCommaSeparated {
            get { return _pmuListSerializer.Serialize(_pmus, ","); }
            // Replaces the whole set. For example, "0,5,70000" leaves just {5}, and a null or
            // empty string leaves the set empty.
            set {
                _pmus.Clear();
                if(value.IsNullOrEmpty()) return;
                foreach(var id in _pmuListSerializer.Deserialize(value).Where(id => IsPmuIdValid(id))) {
                    _pmus.Add(id);
                }
            }
        }

        private string _sqlDataPath;

        public string SqlDataPath {
            get { return _sqlDataPath; }
            set {
                value.ThrowIfNullOrEmpty("PmuDbPathInfo.SqlDataPath.value");
                _sqlDataPath = value.EnsureEnd("\\");
            }
        }

        private string _sqlLogPath;

        public string SqlLogPath {
            get { return _sqlLogPath; }
            set {
                value.ThrowIfNullOrEmpty("PmuDbPathInfo.SqlLogPath.value");
                _sqlLogPath = value.EnsureEnd("\\");
            }
        }

        public PmuDbPathInfo() {
        }
    }
}
