namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Events of several devices that started close together, shown and notified as one.
    /// </summary>
    public class EventGroup
    {
        public virtual long Id { get; protected set; }
        public virtual Campaign Campaign { get; set; }
        public virtual bool Hide { get; set; }
        public virtual bool HideInTrendView { get; set; }
        public virtual long FirstTimeStarted { get; set; }
        public virtual long LastTimeStarted { get; set; }
        public virtual long? Duration { get; set; }
        public virtual bool NotificationSent { get; set; }
        public virtual long TimeCreated { get; set; } = TimeProvider.UtcNow.Ticks;

        public override string ToString() => $"Event group {Id}";
    }
}
