/*
 * Holds an object together with its BinaryFormatter bytes. Building from a value serializes it at
 * once and caches the instance. A serializer-built object instead receives Data, and Value
 * deserializes those bytes lazily on its first read. Value is excluded from XML, so only Data
 * travels.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace Obtarel.Serialization
{
  /// <summary>
  /// POD object that can be deserialized on demand.
  /// </summary>
  public class SerializedObject
  {
    private readonly object _lock = new object();
    private object _instance;
    private byte[] _data;

    [XmlIgnore]
    public object Value
    {
      get
      {
        // Double-checked locking: the outer test skips the lock once an instance is cached, and
        // the inner test stops two threads from both deserializing.
        if (_instance == null)
          lock (_lock)
          {
            if(_instance == null)
            {
              IFormatter formatter = new BinaryFormatter();
              using (var stream = new MemoryStream(_data))
              {
                _instance = formatter.Deserialize(stream);
              }
            }
          }

        return _instance;
      }
      set
      {
        lock (_lock)
        {
          _instance = value;
        }
      }
    }

    public byte[] Data
    {
      get { return _data; }
      set
      {
        _data = value;
        // Clearing the cached instance makes the next Value read deserialize the newly assigned
        // bytes.
        Value = null;
      }
    }

    /// <summary>
    /// With error set to true, direct calls fail to compile, while reflection-based serializers can
    /// still use the constructor.
    /// </summary>
    [System.Obsolete("Used for serialization only", true)]
    public SerializedObject()
    {}

    public SerializedObject(object value)
    {
      Value = value;
      IFormatter formatter = new BinaryFormatter();

      using (var stream = new MemoryStream())
      {
        formatter.Serialize(stream, value);
        _data = stream.ToArray();
      }
    }

    public System.Type GetObjectType()
    {
      return Value.GetType();
    }

    public T Deserialize<T>()
    {
      // The cast throws if T does not match the deserialized instance's type.
      return (T) Value;
    }
  }
}
