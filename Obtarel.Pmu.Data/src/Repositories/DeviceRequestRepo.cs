/*
 * Answers queries for device requests that are still pending, either across all PMUs or for one
 * NetworkID. Every query leaves out canceled requests and tests the Status enum by its numeric
 * value.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class DeviceRequestRepo : BaseRepo<DeviceRequest>, IDeviceRequestRepo
    {
        public DeviceRequestRepo(NhSessionWrapper nhRepo)
            : base(nhRepo)
        {
        }

        public IEnumerable<DeviceRequest> GetAllNonFinishedRequests()
        {
            // Any status whose numeric value is below Complete counts as not finished, so this
            // depends on the enum order placing every earlier stage below Complete.
            return Session.Query<DeviceRequest>().Where(req => (int)req.Status < (int)RequestStatusCode.Complete && req.IsCanceled == false);
        }

        public IEnumerable<DeviceRequest> GetAllNonExaminedRequests()
        {
            // Only requests still at the Requested stage match, which is a narrower set than the
            // unfinished one.
            return Session.Query<DeviceRequest>().Where(req => (int)req.Status == (int)RequestStatusCode.Requested && req.IsCanceled == false);
        }

        public IEnumerable<DeviceRequest> GetAllNonDownloadedRequests(int pmuId)
        {
            // The pmuId argument is matched against NetworkID.
            return Session.Query<DeviceRequest>().Where(req => (int)req.Status < (int)RequestStatusCode.Complete && req.NetworkID == pmuId && req.IsCanceled == false);
        }
        public IEnumerable<DeviceRequest> GetAllNonExaminedRequests(int pmuId)
        {
            return Session.Query<DeviceRequest>().Where(req => (int)req.Status == (int)RequestStatusCode.Requested && req.NetworkID == pmuId && req.IsCanceled == false);
        }
    }
}
