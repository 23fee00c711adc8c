/*
 * Holds a metric prefix's name, symbol and scale factor. The factor is kept both as a decimal and
 * as a double, along with the double's reciprocal. It writes a value scaled by that factor,
 * followed by the separator, the symbol and the unit. The double overloads multiply by the stored
 * reciprocal, while the decimal overloads divide by the decimal factor. Equality and hashing look
 * only at the decimal factor.
 */
using System;
using System.Text;
using Obtarel.Collections;

namespace Obtarel
{
	/// <summary>
	/// http://physics.nist.gov/cuu/Units/prefixes.html
	/// </summary>
	public class UnitPrefixInfo : IEquatable<UnitPrefixInfo>
	{
		private readonly string _name;
		private readonly string _symbol;
		private readonly double _factor;
		/// <summary>
		/// The reciprocal of the factor, cached so that double rendering multiplies instead of
		/// dividing; a factor of 1000 gives 0.001.
		/// </summary>
		private readonly double _multiplier;
		private readonly decimal _decimalFactor;

		public string Name { get { return _name; } }

		public string Symbol { get { return _symbol; } }

		public double Factor { get { return _factor; } }

		public double Multiplier { get { return _multiplier; } }

		public decimal FactorDecimal { get { return _decimalFactor; } }

		public UnitPrefixInfo( string name, string symbol, decimal factor )
		{
			this._name = name;
			this._symbol = symbol;
			this._decimalFactor = factor;
			this._factor = ( double )factor;
			this._multiplier = 1.0 / this._factor;
		}

		public UnitPrefixInfo( string name, string symbol, double factor )
		{
			this._name = name;
			this._symbol = symbol;
			// Converting to decimal throws OverflowException when the double is NaN, infinite or
			// beyond decimal's range.
			this._decimalFactor = (decimal)factor;
			this._factor = factor;
			this._multiplier = 1.0 / this._factor;
		}

		public void RenderValue(StringBuilder sb, string format, double value, string unit, string separator = " " )
		{
			// For example, factor 1000, value 2500, format "0.#", symbol "k" and unit "m" give
			// "2.5 km" with the default separator.
			value *= this._multiplier;
			sb.Append( value.ToString( format, System.Globalization.CultureInfo.InvariantCulture ) );
			sb.Append( separator );
			sb.Append( this._symbol );
			sb.Append( unit );
		}

		public void RenderValue(StringBuilder sb, string format, decimal value, string unit, string separator = " " )
		{
			value /= this.FactorDecimal;
			sb.Append( value.ToString( format, System.Globalization.CultureInfo.InvariantCulture ) );
			sb.Append( separator );
			sb.Append( this._symbol );
			sb.Append( unit );
		}

		public string RenderValue(string format, double value, string unit, string separator = " " )
		{
			var sb = new StringBuilder();
			value *= this._multiplier;
			sb.Append( value.ToString( format, System.Globalization.CultureInfo.InvariantCulture ) );
			sb.Append( separator );
			sb.Append( this._symbol );
			sb.Append( unit );
			return sb.ToString();
		}

		public string RenderValue(string format, decimal value, string unit, string separator = " " )
		{
			// The string is produced inside the using block, before the pooled builder is handed
			// back.
			using( var pooledSb = StringBuilderPool.GetPooledObject256( nameof(RenderValue) ) )
			{
				var sb = pooledSb.Object;
				value /= this.FactorDecimal;
				sb.Append( value.ToString( format, System.Globalization.CultureInfo.InvariantCulture ) );
				sb.Append( separator );
				sb.Append( this._symbol );
				sb.Append( unit );
				return sb.ToString();
			}
		}

		public bool Equals(UnitPrefixInfo other)
		{
			if( other == null ) return false;
			// Name and symbol are ignored, so two prefixes with the same factor compare equal and
			// hash alike.
			return this._decimalFactor == other._decimalFactor;
		}

		public override bool Equals(object obj)
		{
			return this.Equals( obj as UnitPrefixInfo );
		}

		public override int GetHashCode()
		{
			return this._decimalFactor.GetHashCode();
		}
	}
}
