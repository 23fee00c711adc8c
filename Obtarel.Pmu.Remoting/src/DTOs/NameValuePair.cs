namespace Obtarel.Pmu.Remoting.DTOs
{
    /// <summary>
    /// A value with the name a combo box shows for it (DisplayMember Name, ValueMember Value).
    /// </summary>
    public class NameValuePair
    {
        public NameValuePair(object value, string name)
        {
            Value = value;
            Name = name;
        }

        public object Value { get; }

        public string Name { get; }

        public static NameValuePair Create<T>(T value, string name)
        {
            return new NameValuePair(value, name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
