/*
 * Pairs a name with a double value in a read-only struct; protobuf-net serializes both private
 * fields through ImplicitFields.AllFields.
 */
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public struct AnalogValue
	{
		private readonly double _value;
		private readonly string _text;

		public double Value
		{
			get { return _value; }
		}

		public string Name
		{
			get { return _text; }
		}

		public AnalogValue( string name, double value )
		{
			_value = value;
			_text = name;
		}

	}
}
