/*
 * Extension methods that copy any IIndexable sequence into arrays and strings, build new
 * indexables over it, and search or parse it. The copying helpers (ToArray, ConcatToSingleArray,
 * the ASCII and hex formatters, DeserializeTo) read item by item through the indexer into a new
 * array or a pooled StringBuilder. Offset, Limit, TakeWhile, SelectProjected, AsIndexable and
 * Concat instead return new indexable objects built on the source, or the source itself. Searches
 * go to BinarySearcher or BoyerMoore, or scan linearly. The hex parsers share the static digit
 * offsets declared at the end of the class, and their branch order depends on those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Conversion;
using Obtarel.Parsing;
using System.Collections;

namespace Obtarel.Collections
{
    [CLSCompliant(false)]
    public static class IIndexableExt
    {

        /// <summary>
        /// Similar to LINQ ToArray(), but working on IIndexable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="indexer"></param>
        /// <returns></returns>
        public static T[] ToArray<T>( this IIndexable<T> indexer, int offset, int length )
        {
            // Only length is compared with Length. Reads start at offset, so offset + length must
            // also stay within the source for every read to reach a real item.
            if ( length > indexer.Length )
                throw new ArgumentOutOfRangeException( "length is out of range" );

            T[] items = new T[length];
            int i = 0;
            // The post-decrement runs the body exactly length times, advancing offset in step with
            // the destination index i. A length of 0 returns an empty array.
            while ( length-- > 0 )
            {
                items[i++] = indexer[offset++];
            }
            return items;
        }

        /// <summary>
        /// Similar to LINQ ToArray(), but working on IIndexable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="indexer"></param>
        /// <returns></returns>
        public static T[] ToArray<T>( this IIndexable<T> indexer )
        {
            return indexer.ToArray( 0, indexer.Length );
        }

        /// <summary>
        /// Similar to LINQ ToArray(), but working on IIndexable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="indexer"></param>
        /// <returns></returns>
        public static T[] ToArray<T>( this IIndexable<T> indexer, int offset )
        {
            // Copies from offset to the end: for Length 10 and offset 4 it copies 6 items.
            return indexer.ToArray( offset, indexer.Length - offset );
        }

        /// <summary>
        /// Flattens several indexables into one new array in enumeration order.
        /// </summary>
        public static T[] ConcatToSingleArray<T>( this IEnumerable<IIndexable<T>> arrays )
        {
            // arrays is enumerated twice, once here for the total size and again in the loop. It
            // must therefore yield the same indexables both times, or the copies will not match
            // the allocated size.
            T[] array = new T[arrays.Sum( a => a.Length )];
            int offset = 0;
            foreach ( var arr in arrays )
            {
                // Each part is copied into a temporary array and then block-copied at the running
                // offset. Parts of lengths 3 and 2 fill positions 0-2 and then 3-4.
                var items = arr.ToArray();
                Array.Copy( items, 0, array, offset, items.Length );
                offset += items.Length;
            }
            return array;
        }

        public static string ToAsciiString( this IIndexable<byte> indexer )
        {
            // The pooled builder's wrapper is disposed when the using block ends, after ToString
            // has produced the result. The capacity hint is one character per byte.
            using ( var sbam = StringBuilderPool.GetPooledObject( "ToAsciiString", indexer.Length ) )
            {
                var sb = sbam.Object;
                int length = indexer.Length;
                for ( int i = 0; i < length; i++ )
                {
                    // Bytes above 126 (DEL and every high byte) become '?'. Control bytes below 32
                    // also become '?', except line feed and carriage return, which pass through;
                    // tab and NUL are replaced too.
                    if ( indexer[i] > 126 )
                    {
                        sb.Append( "?" );
                    }
                    else if ( indexer[i] < 32 && indexer[i] != '\n' && indexer[i] != '\r' )
                    {
                        sb.Append( "?" );
                    }
                    else
                        sb.Append( ( char ) indexer[i] );
                }
                return sb.ToString();
            }
        }

        public static string ToAsciiSanitizedString( this IIndexable<byte> indexer )
        {
            using ( var sbam = StringBuilderPool.GetPooledObject( "ToAsciiSanitizedString", indexer.Length * 2 ) )
            {
                var sb = sbam.Object;
                int length = indexer.Length;
                for ( int i = 0; i < length; i++ )
                {
                    // Every byte outside printable 32-126, newline included, is written as a
                    // bracketed two-digit hex code, so 10 becomes [0x0A]. Length*2 is only a
                    // starting capacity, since each such byte takes six characters.
                    if ( indexer[i] < 32 || indexer[i] > 126 )
                    {
                        sb.AppendFormat( "[0x{0:X2}]", indexer[i] );
                    }
                    else
                        sb.Append( ( char ) indexer[i] );
                }
                return sb.ToString();
            }
        }
        public static string ToAsciiSanitizedString( this IIndexable<char> indexer )
        {
            using ( var sbam = StringBuilderPool.GetPooledObject( "ToAsciiSanitizedString", indexer.Length * 2 ) )
            {
                var sb = sbam.Object;
                int length = indexer.Length;
                for ( int i = 0; i < length; i++ )
                {
                    // For chars, X2 is only a minimum width, so a char above 255 such as U+20AC
                    // prints all its digits as [0x20AC].
                    if ( indexer[i] < 32 || indexer[i] > 126 )
                    {
                        sb.AppendFormat( "[0x{0:X2}]", ( int ) indexer[i] );
                    }
                    else
                        sb.Append( indexer[i] );
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Appends the bytes as uppercase hexadecimal digits to the given StringBuilder
        /// </summary>
        public static void ToHexString( this IIndexable<byte> array, StringBuilder sb )
        {
            int length = array.Length;
            // Appends to the caller's builder without clearing it, reserving two characters per
            // byte first.
            sb.EnsureCapacity( length * 2 );

            int v;
            for ( int j = 0; j < length; j++ )
            {
                // Maps each nibble v to its uppercase hex digit without a branch. (v - 10) >> 31
                // is -1 for v below 10 and 0 otherwise, so -7 is added only for digits: v = 3
                // gives 55 + 3 - 7 = 51 ('3'), and v = 12 gives 55 + 12 = 67 ('C').
                v = ( int ) array[j] >> 4;
                sb.Append( ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) ) );
                v = ( int ) array[j] & 0xF;
                sb.Append( ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) ) );
            }
        }

        /// <summary>
        /// Converts the bytes to a string of uppercase hexadecimal digits
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string ToHexString( this IIndexable<byte> array )
        {
            int length = array.Length;
            // Two chars per byte, high nibble first, using the same digit formula: bytes 0x3C,
            // 0x05 give "3C05".
            char[] chars = new char[length * 2];

            int v;
            for ( int j = 0; j < length; j++ )
            {
                v = ( int ) array[j] >> 4;
                chars[j * 2] = ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) );
                v = ( int ) array[j] & 0xF;
                chars[j * 2 + 1] = ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) );
            }

            return new string( chars );
        }

        /// <summary>
        /// Converts the bytes to a string of uppercase hexadecimal digits, each byte followed by the separator
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string ToHexString( this IIndexable<byte> array, char separator )
        {
            int length = array.Length;
            // Three chars per byte, so the separator follows every byte including the last: 0x3C,
            // 0x05 with '-' give "3C-05-".
            char[] chars = new char[length * 3];

            int v;
            for ( int j = 0; j < length; j++ )
            {
                v = ( int ) array[j] >> 4;
                chars[j * 3] = ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) );
                v = ( int ) array[j] & 0xF;
                chars[j * 3 + 1] = ( char ) ( 55 + v + ( ( ( v - 10 ) >> 31 ) & -7 ) );
                chars[j * 3 + 2] = separator;
            }

            return new string( chars );
        }

        /// <summary>
        /// lineLen must be positive, because it is used as a divisor below.
        /// </summary>
        public static string DumpToFormattedHexString( this IIndexable<byte> buffer, int lineLen = 16 )
        {
            using ( var sbam1 = StringBuilderPool.GetPooledObject( "DumpToFormattedHexString-hex", lineLen * 4 ) )
            using ( var sbam2 = StringBuilderPool.GetPooledObject( "DumpToFormattedHexString-asc", lineLen * 4 ) )
            using ( var sbam3 = StringBuilderPool.GetPooledObject( "DumpToFormattedHexString-final", buffer.Length * 6 ) )
            {
                var sbHex = sbam1.Object;
                var sbAscii = sbam2.Object;
                var sbResult = sbam3.Object;
                int i = 0;
                int len = buffer.Length;
                for ( ; i < len; i++ )
                {
                    // Printable bytes 32-126 appear as themselves in the ASCII column; all others
                    // show as '.'.
                    char ch = (char)(buffer[i] < ' ' || buffer[i] >= 127 ? (byte)'.' : buffer[i]);
                    sbAscii.Append( ch );
                    sbHex.AppendFormat( " {0:X2}", buffer[i] );
                    // When i is the last index of a line, the line is flushed. It holds the
                    // 8-digit hex offset of its first byte, the ASCII column, four spaces, and
                    // then the hex column, where each byte is preceded by a space. Both partial
                    // builders are then reset. With lineLen 16, i = 15 writes offset 00000000.
                    if ( i % lineLen == lineLen - 1 )
                    {
                        sbResult.AppendFormat( "  {0:X8}   ", (i - (lineLen - 1)) );
                        sbResult.Append( sbAscii );
                        sbResult.Append( "    " );
                        sbResult.AppendLine( sbHex );
                        sbHex.Length = 0;
                        sbAscii.Length = 0;
                    }
                }
                // pad the ASCII to a full line
                if ( len % lineLen != 0 )
                {
                    // A partial last line gets its ASCII column padded so its hex column lines up
                    // with full lines, reusing i as the counter. For 20 bytes and lineLen 16, 12
                    // spaces are added, and the offset printed is 20 / 16 * 16 = 16, shown as
                    // 00000010.
                    for ( i = 0; i < lineLen - (len % lineLen); i++ )
                        sbAscii.Append( " " );
                    sbResult.Append( string.Format( "  {0:X8}   ", (len / lineLen * lineLen) ) );
                    sbResult.Append( sbAscii );
                    sbResult.Append( "    " );
                    sbResult.AppendLine( sbHex );
                }
                return sbResult.ToString();
            }
        }
        [Obsolete( "Use the overload which accepts Endian Converter for future compatibility" )]
        public static T DeserializeTo<T>( this IIndexable<byte> buffer )
        {
            // Copies the whole sequence into a new array and hands it to RawSerializer.
            return RawSerializer.Deserialize<T>( buffer.ToArray() );
        }

        public static T DeserializeTo<T>( this IIndexable<byte> buffer, Endian endianConverter )
        {
            return RawSerializer.Deserialize<T>( buffer.ToArray() );
        }
        public static T DeserializeTo<T>( this IIndexable<byte> buffer, Endian endianConverter, int startOffset )
        {
            // Only the bytes from startOffset to the end are copied before deserializing.
            return RawSerializer.Deserialize<T>( buffer.ToArray( startOffset ) );
        }
        public static T DeserializeTo<T>( this IIndexable<byte> buffer, Endian endianConverter, int startOffset, int length )
        {
            // Copies exactly length bytes starting at startOffset, under the same range rules as
            // ToArray.
            return RawSerializer.Deserialize<T>( buffer.ToArray( startOffset, length ) );
        }


        public static IIndexable<T> Offset<T>( this IIndexable<T> indexer, int offset )
        {
            return new OffsetIndexable<T>( indexer, offset );
        }

        public static IIndexable<T> Limit<T>( this IIndexable<T> indexer, int length )
        {
            // Returns the same instance, not a new object, when it already has at most length
            // items; otherwise it returns a view of its first length items.
            if ( indexer.Length <= length )
                return indexer;

            return new OffsetIndexable<T>( indexer, 0, length );
        }
        /// <summary>
        /// same as <see cref="Limit"/>
        /// </summary>
        public static IIndexable<T> Take<T>( this IIndexable<T> indexer, int length )
        {
            return indexer.Limit( length );
        }

        /// <summary>
        /// Provides the leading section of the indexable while the predicate is true
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="indexer"></param>
        /// <returns></returns>
        public static IIndexable<T> TakeWhile<T>( this IIndexable<T> indexer, Func<T, bool> predicate )
        {
            int index = 0;
            // The empty-bodied loop counts the leading items that satisfy the predicate. The
            // predicate is not called again after its first false result.
            for ( ; index < indexer.Length && predicate( indexer[index] ); index++ ) ;

            // If every item matched, or the source is empty, the source itself is returned. For
            // items 1, 2, 5, 1 and x < 3, index stops at 2 and the first two items are returned.
            if ( index >= indexer.Length )
                return indexer;

            return indexer.Limit( index );
        }

        /// <summary>
        /// Creates a new array of same size where each item is transformed using the given projection function
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="Tdest"></typeparam>
        /// <param name="indexer"></param>
        /// <param name="projection"></param>
        /// <returns></returns>
        public static IIndexable<Tdest> SelectProjected<T, Tdest>( this IIndexable<T> indexer, Func<T, Tdest> projection )
        {
            // Wraps the source and the projection function in a ProjectionIndexable.
            return new ProjectionIndexable<T, Tdest>( indexer, projection );
        }

        public static IIndexable<T> Offset<T>( this IIndexable<T> indexer, int offset, int length )
        {
            // Builds an OffsetIndexable covering length items from offset.
            return new OffsetIndexable<T>( indexer, offset, length );
        }
        /// <summary>
        /// Same as <see cref="Offset"/>
        /// </summary>
        public static IIndexable<T> Skip<T>( this IIndexable<T> indexer, int offset )
        {
            return indexer.Offset( offset );
        }

        public static IIndexable<T> AsIndexable<T>( this IList<T> buffer )
        {
            // Wraps the list in a ListIndexable without calling ToArray, unlike the IEnumerable
            // overload below.
            return new ListIndexable<T>( buffer );
        }


        /// <summary>
        /// <para>Copies the items into a new array and wraps it in a readonly indexable</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static IIndexable<T> AsIndexable<T>( this IEnumerable<T> items )
        {
            return new ListIndexable<T>( items.ToArray() );
        }
        /// <summary>
        /// <para>a wrapper that is solely readonly, it does not create a new temp array or anything like that</para>
        /// <para>This is a shortcut to this.ToArray().AsIndexable() whenever you don't want to enumarate it once</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static IIndexable<T> AsIndexable<T>( this T[] buffer, int offset, int length )
        {
            return new ListOffsetIndexable<T>( buffer, offset, length );
        }
        /// <summary>
        /// <para>a wrapper that is solely readonly, it does not create a new temp array or anything like that</para>
        /// <para>This is a shortcut to this.ToArray().AsIndexable() whenever you don't want to enumarate it once</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static IIndexable<T> AsIndexable<T>( this T[] buffer, int offset )
        {
            // The length is everything from offset to the end of the array: a 10-element array
            // with offset 3 gives 7 items.
            return new ListOffsetIndexable<T>( buffer, offset, buffer.Length - offset );
        }

        /// <summary>
        /// <para>a wrapper that is solely readonly, it does not create a new temp array or anything like that</para>
        /// <para>This is a shortcut to new CompositeIndexable<T>( new[]{ this, other } ).AsIndexable() whenever you don't want to enumarate it once</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static IIndexable<T> Concat<T>( IEnumerable<IIndexable<T>> items )
        {
            // Not an extension method: it is called as IIndexableExt.Concat with a sequence of
            // parts.
            return new CompositeIndexable<T>( items );
        }

        /// <summary>
        /// Concats Multiple arrays. Same as Arrays.Concat(this, others). Left for better readability
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="this"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static IIndexable<T> Concat<T>( this IIndexable<T> @this, params IIndexable<T>[] other )
        {
            // The receiver is placed first and the params items follow in order. With no other
            // items, the composite holds just @this.
            var arr = new IIndexable<T>[other.Length + 1];
            arr[0] = @this;
            Array.Copy( other, 0, arr, 1, other.Length );
            return new CompositeIndexable<T>( arr );
        }

        public static IIndexable<T> Empty<T>()
        {
            // A new zero-length array is wrapped on each call.
            return new T[0].AsIndexable();
        }

        public static ListIndexable<T> From<T>( params T[] items )
        {
            return new ListIndexable<T>( items );
        }

        public static T First<T>( this IIndexable<T> items )
        {
            // There is no emptiness check: an empty source is read at index 0 here, and at index
            // -1 in Last, through its own indexer.
            return items[0];
        }

        public static T Last<T>( this IIndexable<T> items )
        {
            return items[items.Length - 1];
        }

        public static T FirstOrDefault<T>( this IIndexable<T> items )
        {
            // For empty input default(T) (0, null and so on) is returned, which cannot be told
            // apart from a stored default value.
            if ( items.Length == 0 )
                return default( T );
            return items[0];
        }

        public static T LastOrDefault<T>( this IIndexable<T> items )
        {
            if ( items.Length == 0 )
                return default( T );
            return items[items.Length - 1];
        }

        public static int BinarySearch<T>( this IIndexable<T> @this, T item )
        {
            // All BinarySearch overloads pass straight to BinarySearcher; a binary search needs
            // the span sorted under the comparer used.
            return BinarySearcher.IndexOf<T>( @this, item );
        }

        public static int BinarySearch<T>( this IIndexable<T> @this, T item, IComparer<T> comparer )
        {
            // Searches the full range 0..Length with the given comparer.
            return BinarySearcher.IndexOf<T>( @this, item, 0, @this.Length, comparer );
        }
        public static int BinarySearch<T>( this IIndexable<T> @this, T item, int start, int length )
        {
            return BinarySearcher.IndexOf<T>( @this, item, start, length );
        }
        public static int BinarySearch<T>( this IIndexable<T> @this, T item, int start, int length, IComparer<T> comparer )
        {
            return BinarySearcher.IndexOf<T>( @this, item, start, length, comparer );
        }

        public static IEnumerable<int> FindAllIndexesOf( this IIndexable<byte> @this, IIndexable<byte> other )
        {
            // A BoyerMoore matcher is built from the pattern on each call, and its match sequence
            // is returned as is.
            var bm = new BoyerMoore( other );
            return bm.Match( @this );
        }

        public static int IndexOf( this IIndexable<byte> @this, IIndexable<byte> other )
        {
            var bm = new BoyerMoore( other );
            // Casting to int? makes FirstOrDefault return null when there is no match, which ??
            // turns into -1. A match at index 0 stays 0 rather than being confused with a default.
            return bm.Match( @this ).Cast<int?>().FirstOrDefault() ?? -1;
        }

        public static int IndexOf<T>( this IIndexable<T> @this, T item )
        {
            int i = 0;
            // A linear scan that calls Equals on each stored element and returns the first
            // matching index, or -1.
            while ( i < @this.Length && !@this[i].Equals( item ) )
                i++;
            if ( i >= @this.Length )
                return -1;

            return i;
        }

        public static float ToFloat32( this IIndexable<byte> @this, int offset )
        {
            // Copies 4 bytes from offset and decodes them with BitConverter, which uses the
            // machine's byte order rather than an Endian setting.
            return BitConverter.ToSingle( @this.ToArray<byte>( offset, 4 ), 0 );
        }


        public static bool StartsWith( this IIndexable<byte> @this, params byte[] sequence )
        {
            // An empty sequence always matches; a source shorter than the sequence never does.
            if ( @this.Length < sequence.Length )
                return false;

            for ( int i = 0; i < sequence.Length; i++ )
            {
                if ( @this[i] != sequence[i] )
                    return false;
            }
            return true;
        }

        public static bool StartsWith( this IIndexable<byte> @this, Endian endian, params ushort[] sequence )
        {
            // Each ushort takes two bytes, read at i * 2 with the given byte order. With
            // Endian.Little, bytes 0x34, 0x12 match 0x1234.
            if ( @this.Length < sequence.Length * 2 )
                return false;

            for ( int i = 0; i < sequence.Length; i++ )
            {
                if ( endian.ToUInt16( @this, i * 2 ) != sequence[i] )
                    return false;
            }
            return true;
        }
        /// <summary>
        /// LittleEndian is default and it is equiv to: <see cref="StartsWith( this IIndexable<byte> @this, Endian endian, params ushort[] sequence )"/>
        /// </summary>
        public static bool StartsWith( this IIndexable<byte> @this, params ushort[] sequence )
        {
            return @this.StartsWith( Endian.Little, sequence );
        }

        public static bool StartsWith( this IIndexable<byte> @this, string sequence )
        {
            // Each byte is compared with the char's code, so only chars up to 255 can ever match.
            if ( @this.Length < sequence.Length )
                return false;

            for ( int i = 0; i < sequence.Length; i++ )
            {
                if ( @this[i] != sequence[i] )
                    return false;
            }
            return true;
        }

        [CLSCompliant( false )]
        public static ushort ToHexUInt16( this IIndexable<byte> hex, int offset )
        {
            // Reads four ASCII hex digits, most significant first, into one ushort.
            if ( offset + 4 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 4 characters needed" );
            ushort res = 0;
            for ( int i = offset; i < offset + 4; i += 2 )
            {
                byte hi = hex[i];
                // Lower case is tested first because 'a' > 'A' > '0'. Subtracting the matching
                // offset maps 'a'-'f' and 'A'-'F' to 10-15 and the digits to 0-9. Most other bytes
                // end above 0xF: ' ' wraps around in byte arithmetic to 240, and 'g' gives 16.
                if ( hi >= offset_a )
                    hi -= offset_a16;
                else if ( hi >= offset_A )
                    hi -= offset_A16;
                else
                    hi -= offset_0;

                byte lo = hex[i + 1];
                if ( lo >= offset_a )
                    lo -= offset_a16;
                else if ( lo >= offset_A )
                    lo -= offset_A16;
                else
                    lo -= offset_0;

                // An out-of-range nibble is only logged, with a hex dump of up to 16 bytes
                // starting at the pair; the value is still combined into the result.
                if ( hi > 0xF || lo > 0xF )
                    log4net.LogManager.GetLogger( typeof( IIndexableExt ) ).Warn( $"Invalid hex char at offset {i}: " + hex.Offset( i ).Take( 16 ).DumpToFormattedHexString() );

                // Each pair shifts the result one byte left: "12AB" gives 0x12 after the first
                // pair, then 0x12 * 0x100 + 0xAB = 0x12AB.
                res = ( ushort ) ( res * 0x100 + 0x10 * hi + lo );
            }
            return res;
        }

        [CLSCompliant( false )]
        public static uint ToHexUInt32( this IIndexable<byte> hex, int offset )
        {
            if ( offset + 8 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 8 characters needed" );
            uint res = 0;
            for ( int i = offset; i < offset + 8; i += 2 )
            {
                byte hi = hex[i];
                if ( hi >= offset_a )
                    hi -= offset_a16;
                else if ( hi >= offset_A )
                    hi -= offset_A16;
                else
                    hi -= offset_0;

                byte lo = hex[i + 1];
                if ( lo >= offset_a )
                    lo -= offset_a16;
                else if ( lo >= offset_A )
                    lo -= offset_A16;
                else
                    lo -= offset_0;

                // The same pairwise build over eight digits in four pairs: "0000FF10" ends as
                // 0x0000FF10.
                res = res * 0x100u + 0x10u * hi + lo;
            }
            return res;
        }

        [CLSCompliant( false )]
        public static byte ToHexByte( this IIndexable<byte> hex, int offset )
        {
            if ( offset + 2 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 2 characters needed" );

            byte hi = hex[offset];
            if ( hi >= offset_a )
                hi -= offset_a16;
            else if ( hi >= offset_A )
                hi -= offset_A16;
            else
                hi -= offset_0;

            byte lo = hex[offset + 1];
            if ( lo >= offset_a )
                lo -= offset_a16;
            else if ( lo >= offset_A )
                lo -= offset_A16;
            else
                lo -= offset_0;

            // "3f" gives 3 * 16 + 15 = 63.
            return ( byte ) ( 0x10 * hi + lo );
        }

        [CLSCompliant( false )]
        public static ushort ToHexUInt16( this ILargeIndexable<byte> hex, long offset )
        {
            // The ILargeIndexable overloads repeat the int versions with long offsets and the same
            // digit mapping.
            if ( offset + 4 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 4 characters needed" );
            ushort res = 0;
            for ( long i = offset; i < offset + 4; i += 2 )
            {
                byte hi = hex[i];
                if ( hi >= offset_a )
                    hi -= offset_a16;
                else if ( hi >= offset_A )
                    hi -= offset_A16;
                else
                    hi -= offset_0;

                byte lo = hex[i + 1];
                if ( lo >= offset_a )
                    lo -= offset_a16;
                else if ( lo >= offset_A )
                    lo -= offset_A16;
                else
                    lo -= offset_0;

                res = ( ushort ) ( res * 0x100 + 0x10 * hi + lo );
            }
            return res;
        }

        [CLSCompliant( false )]
        public static uint ToHexUInt32( this ILargeIndexable<byte> hex, long offset )
        {
            if ( offset + 8 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 8 characters needed" );
            uint res = 0;
            for ( long i = offset; i < offset + 8; i += 2 )
            {
                byte hi = hex[i];
                if ( hi >= offset_a )
                    hi -= offset_a16;
                else if ( hi >= offset_A )
                    hi -= offset_A16;
                else
                    hi -= offset_0;

                byte lo = hex[i + 1];
                if ( lo >= offset_a )
                    lo -= offset_a16;
                else if ( lo >= offset_A )
                    lo -= offset_A16;
                else
                    lo -= offset_0;

                res = res * 0x100u + 0x10u * hi + lo;
            }
            return res;
        }

        [CLSCompliant( false )]
        public static byte ToHexByte( this ILargeIndexable<byte> hex, long offset )
        {
            if ( offset + 2 > hex.Length )
                throw new ArgumentOutOfRangeException( "At least 2 characters needed" );

            byte hi = hex[offset];
            if ( hi >= offset_a )
                hi -= offset_a16;
            else if ( hi >= offset_A )
                hi -= offset_A16;
            else
                hi -= offset_0;

            byte lo = hex[offset + 1];
            if ( lo >= offset_a )
                lo -= offset_a16;
            else if ( lo >= offset_A )
                lo -= offset_A16;
            else
                lo -= offset_0;

            return ( byte ) ( 0x10 * hi + lo );
        }
        /// <summary>
        /// Digit offsets shared by every hex parser. offset_A16 and offset_a16 are 10 below 'A' and
        /// 'a', so subtracting them maps 'A' or 'a' to 10 and 'F' or 'f' to 15.
        /// </summary>
        static readonly byte offset_0 = (byte)'0';
        static readonly byte offset_A = (byte)'A';
        static readonly byte offset_A16 = (byte)(offset_A - 10);
        static readonly byte offset_a = (byte)'a';
        static readonly byte offset_a16 = (byte)(offset_a - 10);
    }   // class IIndexableExt
} // namespace Obtarel.Collections
