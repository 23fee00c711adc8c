namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// A simple <see cref="IPortCommandOption"/>.
    /// </summary>
    public class SimplePortOption : IPortCommandOption
    {
        /// <summary>
        /// The data is not used for comparison; options match by reference only.
        /// </summary>
        private readonly string _data;
        /// <summary>
        /// Initializes a new instance of the <see cref="SimplePortOption"/> class.
        /// </summary>
        /// <param name="data">Data to represent the option.</param>
        public SimplePortOption(string data = "")
        {
            this._data = data;
        }
    }
}
