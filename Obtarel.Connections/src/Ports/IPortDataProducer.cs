namespace Obtarel.Connections.Ports
{
    using Obtarel.Threading;

    /// <summary>
    /// Generates data and notifies a consumer when done.
    /// </summary>
    public interface IPortDataProducer : IProducer<byte[]>, IStoppable, IConsumer<byte[]>
    {
        /// <summary>
        /// Gets an observable source that provides data as it becomes available.
        /// </summary>
        /// <value>A value of type <see cref="INotifyPort"/>.This property returns the value of the underlying field and if the field is null then a new instance of the <b>INotifyPort</b> class is instantiated.</value>
        /// <devdoc>The getter is virtual (<b>Overridable</b> in Visual Basic) so that derived classes can customize how instances are created by overriding the <see cref="DataSource"/> property.</devdoc>
        INotifyPort DataSource { get; }
    }
}
