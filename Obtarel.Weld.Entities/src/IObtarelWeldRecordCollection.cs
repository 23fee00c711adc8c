/*
 * A list of weld records, created empty or filled with a copy of the given sequence.
 */
using System.Collections.Generic;

namespace Obtarel.Weld.Entities
{
  public class IObtarelWeldRecordCollection : List<IObtarelWeldRecord>
  {
    public IObtarelWeldRecordCollection() : base()
    {}

    public IObtarelWeldRecordCollection(IEnumerable<IObtarelWeldRecord> records)
      : base(records)
    {}
  }
}
