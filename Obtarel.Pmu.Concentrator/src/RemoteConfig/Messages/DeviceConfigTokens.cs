using Obtarel.Collections;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Messages
{
    /// <summary>
    /// Represents a DeviceConfig message on the Concentrator layer in code/tokens format.
    /// </summary>
    public class DeviceConfigTokens
    {
        public readonly IIndexable<string> Tokens;
        public readonly int Code;

        /// <summary>
        /// Reset is sent under code 0 with the single token "RESET"; a new instance is built on
        /// every read.
        /// </summary>
        public static DeviceConfigTokens ResetCommand
        {
            get
            {
                return new DeviceConfigTokens(0, new ListIndexable<string>("RESET"));
            }
        }
        /// <summary>
        /// Construct a strongly typed config message.
        /// </summary>
        /// <param name="code">The two byte code that identifies the message type.</param>
        /// <param name="tokens">Tokens representing the Message.</param>
        public DeviceConfigTokens(int code, IIndexable<string> tokens)
        {
            Code = code;
            Tokens = tokens;
        }
        /// <summary>
        /// Shared request token list; every request message built here carries this one instance.
        /// </summary>
        static readonly IIndexable<string> _req = new[] { "?" }.AsIndexable();
        /// <summary>
        /// Builds a message that asks the device for the settings of the given code instead of
        /// sending values.
        /// </summary>
        public static DeviceConfigTokens CreateRequestMessage(int code)
        {
            return new DeviceConfigTokens(code, _req);
        }

        public override string ToString()
        {
            return string.Format("Config message (Code {0:00})", Code);
        }

    }
}
