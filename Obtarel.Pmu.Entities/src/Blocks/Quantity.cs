/*
 * Defines measurement quantities as a value type holding an id, a name and optional info, with a
 * fixed catalogue exposed as public static fields. At type initialization the catalogue is
 * gathered by reflection into KnownQuantities and indexed into name and id dictionaries. Static
 * initializers run in textual order, so the catalogue fields must stay above these three tables,
 * and KnownQuantities must stay above the two dictionaries built from it; otherwise they would see
 * default values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities.Blocks
{
    public struct Quantity
    {
        /// <summary>
        /// Ids and names must be unique across all public static Quantity fields, because both
        /// become dictionary keys. Ids need not be consecutive, as BattVoltage's 34 shows.
        /// </summary>
        public static Quantity Timestamp = new Quantity(1, "TIMESTAMP");
        public static Quantity FrameCounter = new Quantity(2, "FRAME_COUNTER");
        public static Quantity FrameStatus = new Quantity(3, "FRAME_STATUS");

        public static Quantity CpuTemp = new Quantity(4, "CPU_TEMP");
        public static Quantity BattVoltage = new Quantity(34, "BATT_VOLT");
        public static Quantity Latency = new Quantity(5, "LATENCY");
        public static Quantity GpsStatus = new Quantity(6, "GPS_STATUS");

        public static Quantity Digitals1 = new Quantity(7, "DIGITALS1");
        public static Quantity Digitals2 = new Quantity(8, "DIGITALS2");
        public static Quantity Digitals3 = new Quantity(9, "DIGITALS3");

        public static Quantity U1Mag = new Quantity(10, "U1_MAG");
        public static Quantity U1Pha = new Quantity(11, "U1_PHA");
        public static Quantity U2Mag = new Quantity(12, "U2_MAG");
        public static Quantity U2Pha = new Quantity(13, "U2_PHA");
        public static Quantity U3Mag = new Quantity(14, "U3_MAG");
        public static Quantity U3Pha = new Quantity(15, "U3_PHA");
        public static Quantity U4Mag = new Quantity(16, "U4_MAG");
        public static Quantity U4Pha = new Quantity(17, "U4_PHA");

        public static Quantity I1Mag = new Quantity(20, "I1_MAG");
        public static Quantity I1Pha = new Quantity(21, "I1_PHA");
        public static Quantity I2Mag = new Quantity(22, "I2_MAG");
        public static Quantity I2Pha = new Quantity(23, "I2_PHA");
        public static Quantity I3Mag = new Quantity(24, "I3_MAG");
        public static Quantity I3Pha = new Quantity(25, "I3_PHA");
        public static Quantity I4Mag = new Quantity(26, "I4_MAG");
        public static Quantity I4Pha = new Quantity(27, "I4_PHA");

        public static Quantity Freq = new Quantity(30, "F_MEAS");
        public static Quantity Rocof = new Quantity(31, "DF_MEAS");

        public static Quantity DebugDac = new Quantity(32, "DEBUG_DAC");
        public static Quantity DebugGps = new Quantity(33, "DEBUG_GPS");

        /// <summary>
        /// GetFields does not promise declaration order, so code should not rely on the order of
        /// this list.
        /// </summary>
        public static readonly IReadOnlyList<Quantity> KnownQuantities = EnumerateKnownQuantities().ToList();
        public static readonly IReadOnlyDictionary<string, Quantity> QuantitiesByName = CreateQuantitiesByName();
        public static readonly IReadOnlyDictionary<long, Quantity> QuantitiesById = CreateQuantitiesById();

        private readonly long _id;
        private readonly string _name;
        private readonly string _info;

        public long Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Info
        {
            get { return _info; }
        }

        /// <summary>
        /// Info defaults to null, and no argument is validated.
        /// </summary>
        public Quantity(long id, string name, string info = null)
        {
            _id = id;
            _name = name;
            _info = info;
        }

        private static IEnumerable<Quantity> EnumerateKnownQuantities()
        {
            // Only fields typed Quantity are picked, which leaves out the three table fields;
            // GetValue(null) reads a static field's boxed value, and the cast unboxes it.
            return typeof(Quantity).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Quantity))
                .Select(f => (Quantity)f.GetValue(null));
        }

        private static IReadOnlyDictionary<string, Quantity> CreateQuantitiesByName()
        {
            var dict = new Dictionary<string, Quantity>();

            // Add throws on a duplicate name, and a throw here fails the type initializer, so
            // every later use of Quantity throws TypeInitializationException.
            foreach(var k in KnownQuantities)
                dict.Add(k.Name, k);

            return dict;
        }

        private static IReadOnlyDictionary<long, Quantity> CreateQuantitiesById()
        {
            var dict = new Dictionary<long, Quantity>();

            // The same holds for ids: two quantities with an equal Id stop type initialization.
            foreach(var k in KnownQuantities)
                dict.Add(k.Id, k);

            return dict;
        }
    }
}
