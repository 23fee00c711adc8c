/*
 * Equality for ExportRequest objects. Two nulls are equal, a single null is not, and a shared Id
 * is enough. Otherwise the tick range, frame rate, name, flags, column and trend settings must all
 * match, and the device request lists must hold the same items under
 * DeviceRequestEqualityComparer.
 */
using System.Collections;
using System.Collections.Generic;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class ExportRequestEqualityComparer : IEqualityComparer<ExportRequest>, IEqualityComparer
    {
        private static readonly ExportRequestEqualityComparer _instance = new ExportRequestEqualityComparer();
        public static ExportRequestEqualityComparer Instance => _instance;

        public bool Equals(ExportRequest x, ExportRequest y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }


            if (x.Id == y.Id)
            {
                return true;
            }

            // Ticks are compared exactly, so two requests one tick apart differ. The device list
            // check comes last, so the cheaper scalar comparisons can end the test before any list
            // is walked.
            return x.StartTicks == y.StartTicks
                   && x.EndTicks == y.EndTicks
                   && x.Fps == y.Fps
                   && x.Name == y.Name
                   && x.ShouldCollect == y.ShouldCollect
                   && x.AllowInvalidGPSSignal == y.AllowInvalidGPSSignal
                   && x.AdminColumns == y.AdminColumns
                   && x.TrendExportParams == y.TrendExportParams
                   && x.DeviceRequests.ContainsSameItemsAs(y.DeviceRequests, DeviceRequestEqualityComparer.Instance);
        }

        public int GetHashCode(ExportRequest obj)
        {
            // Equals may hold by Id alone or by content alone, so no field is shared by both paths;
            // a constant keeps equal requests hashing the same.
            return 17;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as ExportRequest, y as ExportRequest);
        }

        /// <summary>
        /// Anything that is not an ExportRequest becomes null here and still hashes to the
        /// constant.
        /// </summary>
        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as ExportRequest);
        }
    }
}
