using log4net;
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using System.Linq;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Commands
{
    /// <summary>
    /// Represents a command to transmit a configuration message that can be sent to a PcpServer.
    /// </summary>
    public class DeviceConfigCommand : IPortCommand
    {
        /// <summary>
        /// Logger for this command type; each serialized message logs its type, code and token
        /// count.
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger(typeof(DeviceConfigCommand));

        readonly DeviceConfig _item;
        readonly IConfigTokenizer _tokenizer;


        public IConfigTokenizer Tokenizer {get{return _tokenizer;}}
        /// <summary>
        /// Construct a DeviceConfigCommand.
        /// </summary>
        /// <param name="tokenizer">A tokenizer that can produce tokens representing a DeviceConfig message.</param>
        /// <param name="item">The configuration item to request (if specified). Is not to be specified when sending a request message.</param>
        public DeviceConfigCommand(IConfigTokenizer tokenizer, DeviceConfig item)
        {
            _item = item;
            _tokenizer = tokenizer;
            if (_tokenizer == null)
            {
                throw new ArgumentNullException("tokenizer");
            }
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// Produces the wire bytes for this command; the port argument is not read.
        /// </summary>
        public byte[] GetBytes(IPort port)
        {
            // Create the strongly typed message.
            var tokens = _item == null
                ? "?".Yield().AsIndexable() // If not set, we are creating a request message.
                : _tokenizer.GetTokens(_item).AsIndexable();
            // The message code always comes from the tokenizer, so a request and a write for one
            // type share a code.
            var msg = new DeviceConfigTokens(_tokenizer.Code, tokens);

            Log.Info("Serialized ", _tokenizer.ResultType.Name, 
                " (code ", _tokenizer.Code,"): ", tokens.Length + " tokens");

            // The serializer yields a sequence, materialized here into the byte array the port
            // sends.
            return new DeviceConfigSerializer().Serialize(msg).ToArray();
        }

        public override string ToString()
        {
            return "DeviceConfigCommand (type=" + _tokenizer.ResultType.Name +", code=" + _tokenizer.Code + ")";
        }

        // Factory method for specifying multiple commands based on capabilities.
        /// <summary>
        /// Construct DeviceConfigCommands.
        /// </summary>
        /// <param name="type">The type of configuration item to request. For example, typeof(EthernetConfig) to request the Ethernet configuration data.</param>
        /// <param name="item">The configuration item (if any) to sent. Specify null when sending a request message.</param>
        /// <param name="capabilities">Current PMU capabilities.</param>
        /// <returns>Sequence of DeviceConfigCommands.</returns>
        public static IEnumerable<DeviceConfigCommand> CreateCommands(Type type, DeviceConfig item, ICapabilities capabilities)
        {
            // One command per tokenizer that matches the type under the given capabilities;
            // commands are built lazily on enumeration, and an empty sequence comes back if none
            // match.
            return TokenizerFactory.GetTokenizersByMessageType(type, capabilities)
                .Select(tokenizer => new DeviceConfigCommand(tokenizer, item));
        }


    }
}
