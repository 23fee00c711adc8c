namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Known mixin <see cref="IPortCommandOption"/>.
    /// </summary>
    public static class CommonPortOptions
    {
        /// <summary>
        /// There is one shared instance, because options are matched by reference identity.
        /// </summary>
        private static readonly IPortCommandOption _neverWrap = new SimplePortOption("NeverWrap");
        /// <summary>
        /// This suggests that no wrapper should be applied to the command.
        /// </summary>
        public static IPortCommandOption NeverWrap { get { return _neverWrap; } }
    }
}
