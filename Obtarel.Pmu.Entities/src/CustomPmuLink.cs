/*
 * Holds a user override for one power line: its name, the two device ids at its ends and the time
 * span in which the override applies. InvertDirection swaps which stored id is reported as the
 * primary ("left") side and which as the secondary ("right") side. The validity check and the
 * computed range both read TimeStarted and TimeEnded, and a null end means the override has no
 * end. Equality and hashing use only Id, so records with the same Id match in sets and
 * dictionaries whatever their other fields hold.
 */
using System;
using System.Xml.Serialization;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Пользовательская дополнительная информация некоторой линии. 
    /// </summary>
    /// <remarks>
    /// - Позволяет переворачивать логическое представление сторон (устраняя условность "левого" и "правого").
    /// - Позволяет переименовывать линии.
    /// - Задаёт интервал времени действия (0..inf по умолчанию).
    /// </remarks>
    public class CustomPmuLink : IEquatable<CustomPmuLink>
    {
        /// <summary>
        /// Id ячейки по мнемосхеме, в которой расположен некоторый объект. 
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Код линии по мнемосхеме. 
        /// </summary>
        public int LineId { get; set; }

        /// <summary>
        /// Наименование линии.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Id левого устройства.
        /// </summary>
        public int StartPmuId { get; set; }

        /// <summary>
        /// Id правого устройства.
        /// </summary>
        public int EndPmuId { get; set; }

        /// <summary>
        /// Признак недостоверности тока со стороны конца линии.
        /// </summary>
        public bool EndCurrentInvalid { get; set; }

        /// <summary>
        /// Флаг, меняющий стороны местами: при установке "левой" стороной считается EndPmuId, а "правой" - StartPmuId.
        /// </summary>
        public bool InvertDirection { get; set; }
        
        /// <summary>
        /// Начиная с какого времени эта линия действительна.
        /// </summary>
        public long TimeStarted { get; set; }

        /// <summary>
        /// До какого момента эта линия действительна, если null - то линия действительна до последнего момента времени.
        /// </summary>
        public long? TimeEnded { get; set; }

        /// <summary>
        /// Диапазон актуальности записи.
        /// </summary>
        [XmlIgnore]
        public Range<long> ValidRange
        {
            // An open end (null TimeEnded) is replaced by the tick count of a fixed far-future UTC
            // moment, so the range always has a finite upper bound.
            get { return Range.Create(TimeStarted, TimeEnded ?? new DateTime(3000, 1, 1, 10, 0, 0, DateTimeKind.Utc).Ticks); }
        }

        /// <summary>
        /// Возвращает признак того, что эта линия действительна для заданного момента времени.
        /// </summary>
        /// <param name="timestamp">Момент времени в UTC.</param>
        /// <returns>Линия действительна или нет.</returns>
        public bool IsLinkValidAt(long timestamp)
        {
            // Both bounds are exclusive. Example: with TimeStarted=100 and TimeEnded=200,
            // timestamps 100 and 200 give false and 150 gives true. With TimeEnded null, any
            // timestamp above 100 gives true.
            if (TimeStarted < timestamp && TimeEnded.HasValue)
                return timestamp < TimeEnded.Value;
            
            // This branch is reached only when TimeEnded is null, or when timestamp is not after
            // TimeStarted. In the second case it also fails, so only an open-ended link passes
            // here.
            if (TimeStarted < timestamp)
                return true;
                
            return false;
        }

        /// <summary>
        /// ID PMU, который соотвествует "левой" стороне.
        /// </summary>
        [XmlIgnore]
        public int PrimaryPmu 
        {
            // Example: StartPmuId=3, EndPmuId=8 and InvertDirection=true give PrimaryPmu 8 and
            // SecondaryPmu 3. XmlIgnore keeps these derived values out of the serialized form.
            get { return InvertDirection ? EndPmuId : StartPmuId; }
        }

        /// <summary>
        /// ID PMU, который соотвествует "правой" стороне.
        /// </summary>
        [XmlIgnore]
        public int SecondaryPmu 
        {
            get { return InvertDirection ? StartPmuId : EndPmuId; }
        }

        /// <summary> Описание линии: </summary>
        [XmlIgnore]
        public string Description => $"{Name} (#{StartPmuId}-#{EndPmuId})";

        /// <summary>
        /// Проверка двух записей на равенство по Id.
        /// </summary>
        /// <param name="other">Другой элемент.</param>
        /// <returns>Равны или нет.</returns>
        public bool Equals(CustomPmuLink other)
        {
            if (other == null)
                return false;

            // Only Id is compared, matching GetHashCode below, so Name, device ids and times do
            // not affect equality.
            return Id == other.Id;
        }
        
        public override bool Equals(object obj)
        {
            return Equals(obj as CustomPmuLink);
        }
        
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
