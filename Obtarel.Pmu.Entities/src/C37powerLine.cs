/*
 * Holds the settings of one line monitored by two devices, left and right. These cover line
 * impedances, nominal values, differential-protection curve parameters and starter thresholds,
 * each with a default set by the constructor. Either device can be marked disabled so that the
 * line is handled with a single device. EnumeratePmus and ToString both follow those flags. Two
 * nibbles of NativeAnalysisFlags are exposed as separate properties for devices A and B. Equality
 * needs the same left and right ids and then compares most settings. The hash uses only the two
 * ids, which keeps it consistent with that equality.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Настройка одной линии устройства; конфигурация C37power.
    /// </summary>
    public class C37powerLine : IEquatable<C37powerLine>
    {
        /// <summary>
        /// Код линии.
        /// </summary>
        public long Id { get; set; }
        
        /// <summary>
        /// Наименование линии.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Id левого устройства.
        /// </summary>
        public int LeftPmuId { get; set; }
        
        /// <summary>
        /// Id правого устройства.
        /// </summary>
        public int RightPmuId { get; set; }
        
        /// <summary>
        /// Активное сопротивление прямой последовательности.
        /// </summary>
        public double Rd { get; set; }
        
        /// <summary>
        /// Реактивное сопротивление прямой последовательности.
        /// </summary>
        public double Xd { get; set; }
        
        /// <summary>
        /// Активное сопротивление нулевой последовательности.
        /// </summary>
        public double Ro { get; set; }
        
        /// <summary>
        /// Реактивное сопротивление нулевой последовательности.
        /// </summary>
        public double Xo { get; set; }

        /// <summary>
        /// Активное сопротивление фаз от замытий.
        /// </summary>
        public double Rf { get; set; }

        /// <summary>
        /// Протяженность линии.
        /// </summary>
        public double LengthKm { get; set; }
 
        /// <summary>
        /// Признак того, что левое устройство будет отключен для данной линии. Нужна работа результатов расчётов для линии с одним устройством.
        /// По умолчанию - выключено.
        /// </summary>
        public bool LeftPmuDisabled { get; set; }

        /// <summary>
        /// Признак того, что правое устройства будет отключено для линии - нужна работа результатов расчётов для линии с одним устройством.
        /// По умолчанию - выключено.
        /// </summary>
        public bool RightPmuDisabled { get; set; }

        /// <summary>
        /// Включена ли у модели дистанционная защита.
        /// </summary>
        public bool IsDistanceProtectionEnabled { get; set; }

        /// <summary>
        /// Номинальный ток.
        /// </summary>
        public FixedDecimal3 NominalCurrent { get; set; }

        /// <summary>
        /// Номинальное напряжение.
        /// </summary>
        public FixedDecimal3 NominalVoltage { get; set; }

        /// <summary>
        /// Включена ли у модели дифференциальная защита.
        /// </summary>
        public bool IsDiffProtectionEnabled { get; set; }

        #region Параметры модели дифф. защиты.
        /// <summary>
        /// Параметр Imin, в А.
        /// </summary>
        public double IdMin { get; set; }

        /// <summary>
        /// Параметр Iunres, в А.
        /// </summary>
        public double IdUnres { get; set; }

        /// <summary>
        /// Параметр E1, в А.
        /// </summary>
        public double EndSection1 { get; set; }

        /// <summary>
        /// Параметр E2, в А.
        /// </summary>
        public double EndSection2 { get; set; }

        /// <summary>
        /// Параметр K2, в %.
        /// </summary>
        public double SlopeSection2 { get; set; }

        /// <summary>
        /// Параметр K3, в %.
        /// </summary>
        public double SlopeSection3 { get; set; }
        #endregion
        #region Параметры модели пусковых органов - токов и напряжения, углов.
        /// <summary> Пусковой орган тока - нижняя ступень </summary>
        public double StarterStageCurrentLow { get; set; }
        /// <summary> Пусковой орган тока - средняя ступень </summary>
        public double StarterStageCurrentMid { get; set; }
        /// <summary> Пусковой орган тока - верхняя ступень </summary>
        public double StarterStageCurrentHigh { get; set; }
        /// <summary> Пусковой орган напряжения - нижняя ступень </summary>
        public double StarterStageVoltageLow { get; set; }
        /// <summary> Пусковой орган напряжения - средняя ступень </summary>
        public double StarterStageVoltageMid { get; set; }
        /// <summary> Пусковой орган напряжения - верхняя ступень </summary>
        public double StarterStageVoltageHigh { get; set; }
        /// <summary> Пусковой орган тока и напряжения, минимальный угол, при котором пусковой орган действует </summary>
        public double StarterStageMinAngleDeg { get; set; }
        /// <summary> Пусковой орган тока и напряжения, максимальный угол, при котором пусковой орган действует </summary>
        public double StarterStageMaxAngleDeg { get; set; }
        #endregion

        #region Флаги нативного анализа.

        /// <summary>
        /// Флаги, сохраняющие конфигурацию работы C37.
        /// </summary>
        [XmlIgnore]
        public int NativeAnalysisFlags { get; set; }

        /// <summary>
        /// Выход нативного анализа устройства A (младшие 4 бита NativeAnalysisFlags).
        /// </summary>
        [XmlIgnore]
        public int NativePmuAOutput
        {
            // The A output is the low nibble. Example: flags 0x5A give 0xA.
            get { return NativeAnalysisFlags & 0x0f; }
            set 
            {
                // This clears the low nibble and keeps bits 4 and up, so the B output is
                // preserved.
                var tflags = NativeAnalysisFlags & ~0x0f;
                // Unlike the B setter, value is not masked here. Only values 0 to 15 stay within
                // the low nibble.
                tflags |= value;
                NativeAnalysisFlags = tflags;
            }
        }

        /// <summary>
        /// Выход нативного анализа устройства B (биты 4-7 NativeAnalysisFlags).
        /// </summary>
        [XmlIgnore]
        public int NativePmuBOutput
        {
            // Shifting right by four moves bits 4-7 down. Example: flags 0x5A give 5.
            get { return ((NativeAnalysisFlags >> 4) & 0x0f); }
            set 
            {
                // This clears bits 4-7 and keeps the A nibble and any higher bits.
                var tflags = NativeAnalysisFlags & ~0xf0;
                // Masking to four bits before shifting keeps a large value from spilling into
                // other bits. Example: flags 0x5A with value 3 become 0x0A | 0x30 = 0x3A.
                tflags |= ((value & 0x0f) << 4);
                NativeAnalysisFlags = tflags;
            }
        }
        #endregion
        
        /// <summary>
        /// Сравнение конфигураций линий.
        /// </summary>
        /// <param name="other">Сравниваемая конфигурация любой линии.</param>
        /// <returns>Идентичны или нет.</returns>
        public bool Equals(C37powerLine other)
        {
            // The same-reference and null cases are settled inside HasEqualPmus, so other is never
            // null past this point.
            if (!HasEqualPmus(other))
                return false;
            
            // Rd, Xd, Ro and Xo must match exactly, while length and the differential-protection
            // parameters go through IsAlmostEqualTo. Id, Name, Rf, IsDistanceProtectionEnabled,
            // the starter thresholds and NativeAnalysisFlags are not compared.
            return NominalCurrent == other.NominalCurrent 
                && NominalVoltage == other.NominalVoltage
                && IsDiffProtectionEnabled == other.IsDiffProtectionEnabled
                && LeftPmuDisabled == other.LeftPmuDisabled
                && RightPmuDisabled == other.RightPmuDisabled
                && Rd == other.Rd
                && Xd == other.Xd
                && Ro == other.Ro
                && Xo == other.Xo
                && LengthKm.IsAlmostEqualTo(other.LengthKm) 
                && IdMin.IsAlmostEqualTo(other.IdMin) 
                && IdUnres.IsAlmostEqualTo(other.IdUnres) 
                && EndSection1.IsAlmostEqualTo(other.EndSection1) 
                && EndSection2.IsAlmostEqualTo(other.EndSection2) 
                && SlopeSection2.IsAlmostEqualTo(other.SlopeSection2) 
                && SlopeSection3.IsAlmostEqualTo(other.SlopeSection3);
        }

        /// <summary>
        /// Проверка двух конфигураций на использование одинаковых левого и правого устройства.
        /// </summary>
        public bool HasEqualPmus(C37powerLine other)
        {
            // The same instance is accepted before the null check. For Equals this also means a
            // line always equals itself without comparing any settings.
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            // The ids are compared by position, so a line with its sides swapped (left 8, right 3
            // against left 3, right 8) does not match.
            return LeftPmuId == other.LeftPmuId && RightPmuId == other.RightPmuId;
        }

        /// <summary>
        /// Casting with as turns any non-C37powerLine argument into null, which HasEqualPmus
        /// rejects.
        /// </summary>
        public override bool Equals(object obj) { return Equals(obj as C37powerLine); }

        public override int GetHashCode()
        {
            // Only the two device ids enter the hash, as Equals requires both to match. Lines that
            // differ only in other settings share a bucket.
            return unchecked(31 * 6133 + LeftPmuId) * 7901 + RightPmuId;
        }
        
        /// <summary>
        /// All the defaults are set here, so an object read from XML that lacks these elements
        /// keeps these values rather than zeros.
        /// </summary>
        public C37powerLine()
        {
            //задание параметров по умочанию
            IdMin = 0.3;
            // The remaining defaults: unrestrained level 10, section ends 1 and 3, slopes 50 and
            // 100 percent. Both protections start off.
            IdUnres = 10;
            EndSection1 = 1;
            EndSection2 = 3;
            SlopeSection2 = 50;
            SlopeSection3 = 100;
            IsDiffProtectionEnabled = false;
            IsDistanceProtectionEnabled = false;
            // Starter defaults: current stages 0.25, 0.5 and 1.1, voltage stages 0.7, 0.89 and
            // 0.9, with the angle window 50 to 110 degrees.
            StarterStageCurrentLow = 0.25;
            StarterStageCurrentMid = 0.5;
            StarterStageCurrentHigh = 1.1;
            StarterStageVoltageLow = 0.7;
            StarterStageVoltageMid = 0.89;
            StarterStageVoltageHigh = 0.9;
            StarterStageMinAngleDeg = 50;
            StarterStageMaxAngleDeg = 110;
        }

        /// <summary>
        /// Перечисляет PmuId, которые определены в этом объекте.
        /// </summary>
        public IEnumerable<int> EnumeratePmus()
        {
            // A disabled side is skipped, so the sequence holds zero, one or two ids. If both
            // sides are enabled with the same id, that id appears twice.
            if (!LeftPmuDisabled)
                yield return LeftPmuId;

            if (!RightPmuDisabled)
                yield return RightPmuId;
        }
        
        /// <summary>
        /// Человекочитаемое описание конфигурации.
        /// </summary>
        public override string ToString()
        {
            // A disabled side shows a placeholder instead of its id, so the text shows which
            // device a single-device line uses.
            string left = LeftPmuDisabled ? "(no left pmu)" : PmuIdHelper.ConvertToString(LeftPmuId);
            string right = RightPmuDisabled ? "(no right pmu)" : PmuIdHelper.ConvertToString(RightPmuId);
            return string.Format("{0} ({1} - {2})", Name, left, right);
        }
    }
}
