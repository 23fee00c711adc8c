using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class ObtarelWeldDocument
  {
    [ProtoMember( 1 )]
    private readonly IObtarelWeldRecordCollection _records;

    [ProtoMember( 2 )]
    private int _documentFormatVersion;

    /// <summary>
    /// Get the FLAT collection of records.
    /// </summary>
    /// <remarks>
    /// This includes all records whether they are IpRecords or WaveformSnapshotRecords.
    /// There is no hierarchy.
    /// </remarks>
    public IObtarelWeldRecordCollection Records
    {
      get { return _records; }
    }

    /// <summary>
    /// Get the version of the Obtarel Weld document.
    /// This version number should also be in serialized documents, and serves to
    /// provide a client with the ability to presume capabilities of the document
    /// without having to parse its contents first,
    /// and to provide legacy support for this type.
    /// </summary>
    public int DocumentFormatVersion
    {
      get { return _documentFormatVersion; }
    }

    /// <summary>
    /// Constructs a document with the supplied records as content.
    /// The contents are copied; that is, this DB is a new authority.
    /// </summary>
    public ObtarelWeldDocument(IEnumerable<IObtarelWeldRecord> records)
    {
      _records = new IObtarelWeldRecordCollection( records );
      _documentFormatVersion = 1;
    }

    /// <summary>
    /// Constructs an empty document.
    /// </summary>
    /// <remarks>
    /// Is used by the deserializer.
    /// </remarks>
    public ObtarelWeldDocument()
      : this( Enumerable.Empty<IObtarelWeldRecord>() )
    {}
  }
}
