using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// Convenience methods for working with PmuPipelines
    /// </summary>
    public static class IPipelineExt
    {
        public static IDataStore GetDataStore(this IPipeline @this)
        {
            var pmuId = @this.PmuId;
            return @this.DataStoreFactory.CreateForPmu(pmuId);
        }

        internal static IDataStoreInternal GetDataStoreInternal(this IPipeline @this)
        {
            var pmuId = @this.PmuId;
            // The result is null when the store for this device does not implement the internal
            // interface.
            return @this.DataStoreFactory.CreateForPmu(pmuId) as IDataStoreInternal;
        }

        /// <summary>
        /// Sends a command to the stream client
        /// </summary>
        /// <param name="command">Command to send</param>
        /// <returns>The resulting data passed from the target</returns>
        public static IUserCommand SendUserCommand(this IPipeline @this, IUserCommand command)
        {
            // A new data store is obtained for the device on every call, and the command goes
            // through its dispatcher.
            return GetDataStore(@this).UserCommandDispatcher.Execute<IUserCommand>(command);
        }

        public static bool IsValid(this IPipeline @this)
        {
            // Id -1 is also the value Process uses to skip packets, so any negative id counts as
            // invalid here.
            return @this.PmuId >= 0;
        }
    }
}
