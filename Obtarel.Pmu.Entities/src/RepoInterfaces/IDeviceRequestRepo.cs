/*
 * Device request repository listing requests that are not finished, not examined (overall or per
 * PMU), or not downloaded for a PMU.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IDeviceRequestRepo : IRepo<DeviceRequest>
	{
		IEnumerable<DeviceRequest> GetAllNonFinishedRequests();
		IEnumerable<DeviceRequest> GetAllNonExaminedRequests();
		IEnumerable<DeviceRequest> GetAllNonDownloadedRequests(int pmuId);
		IEnumerable<DeviceRequest> GetAllNonExaminedRequests(int pmuId);
	}
}
