/*
 * Defines serializer contracts: whole frames are serialized and parsed against a configuration
 * frame, while body serializers work through a shared context.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
    public interface IFrameSerializer<T>
        where T : FrameBase
    {
        IIndexable<byte> Serialize(T instance, ConfigurationFrame config);
        ParserResultLite<T> Deserialize(IIndexable<byte> data, ConfigurationFrame config);
    }

    public interface IFrameBodySerializer
    {
        /// <summary>
        /// The non-generic check lets callers pick a body serializer by frame type and version
        /// before using the typed methods.
        /// </summary>
        bool CanSerialize(VersionedFrameType type);
    }

    public interface IFrameBodySerializer<T> : IFrameBodySerializer
    {
        void SerializeFrameBody(List<byte> data, T instance, FrameSerializerContext ctx);
        ParserResultLite<T> DeserializeFrameBody(IIndexable<byte> data, FrameSerializerContext ctx);
    }
}
