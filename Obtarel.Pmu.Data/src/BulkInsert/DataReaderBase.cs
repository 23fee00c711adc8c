/*
 * Gives defaults for most IDataReader members to bulk-insert readers. Subclasses supply the row
 * cursor (Read, NextResult), FieldCount, the indexer and GetValue. Names, ordinals, types and
 * typed reads are all derived from GetValue. The typed getters cast GetValue directly, so each
 * stored value must already have exactly the requested type.
 */
using System;
using System.Data;

namespace Obtarel.Pmu.Data.BulkInsert
{
    /// <summary>
    /// Forward-only IDataReader over rows a subclass prepares: the subclass gives the cursor and
    /// the values, and every typed getter reads GetValue.
    /// </summary>
    internal abstract class DataReaderBase : IDataReader
    {
        public abstract object this[int i] { get; }
        public abstract int FieldCount { get; }
        public abstract void Close();
        public abstract void Dispose();
        public abstract object GetValue(int i);
        public abstract bool NextResult();
        public abstract bool Read();

        /// <summary>
        /// Uses the default names Column0, Column1 and so on unless GetName is overridden.
        /// </summary>
        public virtual object this[string name] => GetValue(GetOrdinal(name));
        public virtual int Depth => 0;
        public virtual bool IsClosed => false;
        public virtual int RecordsAffected => -1;
        public virtual DataTable GetSchemaTable() => null;
        public virtual string GetName(int i) => "Column" + i;
        public virtual string GetDataTypeName(int i) => GetFieldType(i).Name;
        /// <summary>
        /// The type comes from the current row's value, so a null value reports object.
        /// </summary>
        public virtual Type GetFieldType(int i) => GetValue(i)?.GetType() ?? typeof(object);

        public virtual int GetOrdinal(string name)
        {
            // The match ignores case: "column2" gives 2.
            for (var i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            // A name that matches no column throws.
            throw new IndexOutOfRangeException(name);
        }

        public virtual int GetValues(object[] values)
        {
            // Copies as many values as both the array and the row hold and returns that count.
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        /// <summary>
        /// Both null and DBNull count as a database null.
        /// </summary>
        public virtual bool IsDBNull(int i) => GetValue(i) == null || GetValue(i) is DBNull;
        /// <summary>
        /// A cast from object unboxes only the exact type: a boxed int read through GetInt64 throws
        /// InvalidCastException.
        /// </summary>
        public virtual bool GetBoolean(int i) => (bool)GetValue(i);
        public virtual byte GetByte(int i) => (byte)GetValue(i);
        public virtual char GetChar(int i) => (char)GetValue(i);
        public virtual Guid GetGuid(int i) => (Guid)GetValue(i);
        public virtual short GetInt16(int i) => (short)GetValue(i);
        public virtual int GetInt32(int i) => (int)GetValue(i);
        public virtual long GetInt64(int i) => (long)GetValue(i);
        public virtual float GetFloat(int i) => (float)GetValue(i);
        public virtual double GetDouble(int i) => (double)GetValue(i);
        public virtual string GetString(int i) => (string)GetValue(i);
        public virtual decimal GetDecimal(int i) => (decimal)GetValue(i);
        public virtual DateTime GetDateTime(int i) => (DateTime)GetValue(i);
        public virtual IDataReader GetData(int i) => throw new NotSupportedException();

        public virtual long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            var bytes = (byte[])GetValue(i);
            // A null buffer asks only for the field's total length.
            if (buffer == null) return bytes.Length;
            // Limited by the bytes left after the offset: 10 bytes at offset 4 with length 100
            // copies 6.
            var count = (int)Math.Min(length, bytes.Length - fieldOffset);
            Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
            return count;
        }

        public virtual long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            // Characters are taken through GetString, so the value must be a string.
            var chars = GetString(i).ToCharArray();
            if (buffer == null) return chars.Length;
            var count = (int)Math.Min(length, chars.Length - fieldoffset);
            Array.Copy(chars, fieldoffset, buffer, bufferoffset, count);
            return count;
        }
    }
}
