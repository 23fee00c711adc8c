/*
 * Export request repository that can be narrowed to one user id. It lists requests by stage, and
 * CancelRequest, Retire and Reset each take an id and return the ExportRequest.
 * GetNextNonFinishedExportRequest takes a device id and returns a DeviceRequest, not an
 * ExportRequest.
 */
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Obtarel.Threading;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IExportRequestRepo : IRepo<ExportRequest>
    {
        IExportRequestRepo GetUserFilteredRepo(string userId);

        DeviceRequest GetNextNonFinishedExportRequest(int deviceId);
        IEnumerable<ExportRequest> GetAllNonFinishedRequests();
        IEnumerable<ExportRequest> GetAllRequestsReadyForArchiving();
        IEnumerable<ExportRequest> GetAllNonDownloadedRequests();
        IEnumerable<ExportRequest> GetAllNonExaminedRequests();
        IEnumerable<ExportRequest> GetAllFinishedRequests();
        IEnumerable<ExportRequest> GetAllRequestsReadyForRetiring();

        ExportRequest CancelRequest(long id);
        ExportRequest Retire(long id);
        ExportRequest Reset(long id);
    }


}
