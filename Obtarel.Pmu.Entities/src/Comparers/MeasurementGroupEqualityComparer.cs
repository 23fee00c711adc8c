/*
 * Equality for measurement groups. Two groups match when their Ids match, or else when every
 * listed property matches, checked one by one in a fixed order. One shared instance serves both
 * the generic and non-generic interfaces. The object overloads convert their arguments with as and
 * pass them to the typed methods.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class MeasurementGroupEqualityComparer : IEqualityComparer<MeasurementGroup>, IEqualityComparer
    {
        /// <summary>
        /// The comparer has no state, so one shared instance is enough.
        /// </summary>
        private static readonly MeasurementGroupEqualityComparer _instance = new MeasurementGroupEqualityComparer();

        public static MeasurementGroupEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(MeasurementGroup x, MeasurementGroup y)
        {
            // Two nulls are equal, and a null never equals a group.
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            // Equal Ids settle the result before any property is read, so Id 7 named A equals Id 7
            // named B.
            if(x.Id == y.Id)
                return true;

            // From here the Ids differ, yet the groups still match if every property below is
            // equal; the first mismatch returns false.
            if(!x.PmuId.Equals(y.PmuId))
                return false;

            if(!x.Name.Equals(y.Name))
                return false;

            if(!x.Description.Equals(y.Description))
                return false;

            if(!x.Number.Equals(y.Number))
                return false;

            if(!x.DateCreated.Equals(y.DateCreated))
                return false;

            if(!x.UNScale.Equals(y.UNScale))
                return false;

            if(!x.UNRotate.Equals(y.UNRotate))
                return false;

            if(!x.U1Scale.Equals(y.U1Scale))
                return false;

            if(!x.U1Rotate.Equals(y.U1Rotate))
                return false;

            if(!x.U2Scale.Equals(y.U2Scale))
                return false;

            if(!x.U2Rotate.Equals(y.U2Rotate))
                return false;

            if(!x.U3Scale.Equals(y.U3Scale))
                return false;

            if(!x.U3Rotate.Equals(y.U3Rotate))
                return false;

            if(!x.INScale.Equals(y.INScale))
                return false;

            if(!x.INRotate.Equals(y.INRotate))
                return false;

            if(!x.I1Scale.Equals(y.I1Scale))
                return false;

            if(!x.I1Rotate.Equals(y.I1Rotate))
                return false;

            if(!x.I2Scale.Equals(y.I2Scale))
                return false;

            if(!x.I2Rotate.Equals(y.I2Rotate))
                return false;

            if(!x.I3Scale.Equals(y.I3Scale))
                return false;

            if(!x.I3Rotate.Equals(y.I3Rotate))
                return false;

            if(!x.FwVersionData.Equals(y.FwVersionData))
                return false;

            if(!x.DeviceFunctions.Equals(y.DeviceFunctions))
                return false;

            if(!x.ModemFunctions.Equals(y.ModemFunctions))
                return false;

            if(!x.PmuProperties.Equals(y.PmuProperties))
                return false;

            if(!x.GridFreq.Equals(y.GridFreq))
                return false;


            return true;
        }

        /// <summary>
        /// Groups equal by Id may differ in every other field, and groups equal by fields may differ
        /// in Id, so no field can feed the hash and every group falls into the same bucket.
        /// </summary>
        public int GetHashCode(MeasurementGroup obj)
        {
            return 17;
        }

        public bool Equals(object x, object y)
        {
            // Arguments that are not MeasurementGroup become null, so a non-group equals null or
            // any other non-group.
            return Equals(x as MeasurementGroup, y as MeasurementGroup);
        }

        public int GetHashCode(object obj)
        {
            // Non-groups and null get the same constant 17 as every group.
            return GetHashCode(obj as MeasurementGroup);
        }
    }
}
