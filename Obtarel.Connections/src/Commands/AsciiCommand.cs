using System.Collections.Generic;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Represents a command protocol command that can generate its text.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    public abstract class AsciiCommand : IPortCommand
    {
        /// <summary>
        /// Holds the generated text when buffering is on; null means it has not been generated yet.
        /// </summary>
        private string _commandText;
        private readonly bool _isBuffered = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsciiCommand"/> class.
        /// </summary>
        /// <remarks>Assumes that the individual command instance are meant to be thrown away once used.</remarks>
        public AsciiCommand() : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsciiCommand"/> class.
        /// </summary>
        /// <param name="isBuffered">Whether to generate a command text just once during the lifespan of this object.</param>
        public AsciiCommand(bool isBuffered)
        {
            this._isBuffered = isBuffered;
        }

        /// <summary>
        /// Gets the ASCII byte representation of <see cref="CommandText"/>.
        /// </summary>
        /// <returns>the ASCII byte representation of the command text.</returns>
        public byte[] GetBytes(IPort port)
        {
            return this.CommandText.ToAsciiArray();
        }

        public string CommandText
        {
            get
            {
                // When buffered, the text is generated on first read and reused, so later changes
                // to the subclass state are not reflected.
                if (this._isBuffered)
                {
                    // A subclass that returns null from GetCommandTextImpl is asked again on every
                    // read, because null is also the "not generated" marker.
                    if (this._commandText == null)
                    {
                        this._commandText = this.GetCommandTextImpl();
                    }
                    return this._commandText;
                }
                // When unbuffered, the text is regenerated on every read, including for ToString
                // and GetBytes.
                return this.GetCommandTextImpl();
            }
        }

        /// <summary>
        /// By default a command has no options, so the dispatcher will wrap it.
        /// </summary>
        public virtual IEnumerable<IPortCommandOption> Options
        {
            get
            { 
                yield break;
            }
        }

        protected abstract string GetCommandTextImpl();

        public override string ToString()
        {
            return this.GetType().Name + " (" + this.CommandText.ToAsciiSanitizedString() + ")";
        }
    }
}
