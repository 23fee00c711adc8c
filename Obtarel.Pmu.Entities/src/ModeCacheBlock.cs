/*
 * Describes one cached block of data for one quantity and settings id, starting at BaseTimestamp
 * and lasting one shared Interval. The raw payload is kept as an opaque byte array. Blocks with
 * the same start time, quantity code and settings id are treated as equal. PmuId, Flags and the
 * payload do not take part in equality, hashing or ordering. Sorting groups blocks by settings id,
 * then by quantity, then by time.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Порция кэшируемых данных по одному параметру и одному PmuId для заданного диапазона времени.
    /// </summary>
    public class ModeCacheBlock : IEquatable<ModeCacheBlock>, IComparable<ModeCacheBlock>
    {
        /// <summary>
        /// Время начала блока.
        /// </summary>
        public long BaseTimestamp { get; set; }

        /// <summary>
        /// Код кэшируемой величины - обычная long-версия кода из MeasuredValueCode.
        /// </summary>
        public long QuantityCode { get; set; }

        /// <summary>
        /// Id настройки, если есть.
        /// </summary>
        public long SettingsId { get; set; }

        /// <summary>
        /// Id ПМУ, от которого получены данные.
        /// </summary>
        public int PmuId { get; set; }
        
        /// <summary>
        /// Флаги, отражающие тип сохранения данных.
        /// </summary>
        public ModeCacheBlockOptions Flags { get; set; }

        /// <summary>
        /// Данные блока.
        /// </summary>
        public byte[] ModesData { get; set; }

        /// <summary>
        /// Длительность диапазона, покрываемого блоком.
        /// </summary>
        public static long Interval
        {
            // Every block has the same length, taken from ModeCacheKey, so changing that interval
            // changes the span of all blocks and their hash buckets.
            get { return ModeCacheKey.Interval; }
        }

        /// <summary>
        /// Проверка двух блоков.
        /// </summary>
        /// <param name="other">Блок, с которым сравнивается текущий.</param>
        /// <returns>Значение истина, если данные блоки описываются на одни и те же данные.</returns>
        /// <remarks>Флаги в расчёт не принимаются</remarks>
        public bool Equals(ModeCacheBlock other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Only these three keys decide equality, so two blocks with different PmuId, Flags or
            // ModesData still count as equal.
            return this.BaseTimestamp == other.BaseTimestamp && this.QuantityCode == other.QuantityCode && this.SettingsId == other.SettingsId;
        }
        
        public override bool Equals(object obj)
        {
            return Equals(obj as ModeCacheBlock);
        }
        
        public override int GetHashCode()
        {
            // Blocks with equal BaseTimestamp give the same quotient, so the hash stays consistent
            // with Equals. A zero Interval would throw DivideByZeroException here.
            var time_part = BaseTimestamp / Interval;
            return ((17 * 31 ^ QuantityCode.GetHashCode()) * 31 ^ SettingsId.GetHashCode()) * 31 ^ time_part.GetHashCode();
        }
        /// <summary>
        /// Функция-компаратор. Сортирует в таком порядке: SettingsId, QuantityCode, BaseTimestamp.
        /// </summary>
        public int CompareTo(ModeCacheBlock other)
        {
            // A null other makes this block sort after it, as IComparable requires.
            if (other == null)
                return 1;

            // Example: (S1,Q5,T200) sorts before (S1,Q7,T100) because quantity is compared before
            // time.
            int dist = this.SettingsId.CompareTo(other.SettingsId);
            if (dist == 0)
                dist = this.QuantityCode.CompareTo(other.QuantityCode);
            if (dist == 0)
                dist = this.BaseTimestamp.CompareTo(other.BaseTimestamp);
            
            return dist;
        }

        public override string ToString()
        {
            // A 1024-byte payload is shown as "1024B", and a missing array as "null".
            string str_size = ModesData != null ? ModesData.Length + "B" : "null";
            return string.Format("ModeCacheBlock S{0} T{1} Q{2} Data:{3}", SettingsId, BaseTimestamp, QuantityCode, str_size);
        }
    }
}
