/*
 * Writes an object to an XML file and reads it back.
 */
using System.IO;
using System.Xml.Serialization;

namespace Obtarel.Core
{
  public static class XmlHelper<T>
  {
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

    public static void Serialize(T item, string path)
    {
      using (var stream = File.Create(path))
        Serializer.Serialize(stream, item);
    }

    public static T Deserialize(string path)
    {
      using (var stream = File.OpenRead(path))
        return (T)Serializer.Deserialize(stream);
    }
  }
}
