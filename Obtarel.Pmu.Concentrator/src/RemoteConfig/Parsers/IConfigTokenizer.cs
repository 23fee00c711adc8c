using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Remoting.DTOs;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    /// <summary>
    /// A class that represents an atomic core property such as 
    /// the name of the device, or ip address and port
    /// </summary>
    public interface IConfigTokenizer : IHasCode
    {
        /// <summary>
        /// Gets tokens that are separated from the <see cref="DeviceConfig"/> object. 
        /// </summary>
        IEnumerable<string> GetTokens(DeviceConfig item);

        /// <summary>
        /// Creates a child of <see cref="ConfigParser"/> that represents 
        /// a single property of a device. Typical examples would be comm port, ip address etc.
        /// </summary>
        IParserResult ParseTokens(DeviceConfig item, IIndexable<string> tokens);

        /// <summary>
        /// One of the supported classes in <see cref="ConfigParsers"/> that represents a model of an atomic
        /// feature such as device name or ip address.
        /// </summary>
        Type ResultType { get; }
    }
}
