/*
 * Declares device access by network id, plus a list of the ids already stored.
 */
using System;
using System.Collections.Generic;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IPmuDeviceRepo : IRepo<PmuDevice>
    {
        PmuDevice GetOrCreatePmuDeviceByNetworkId(int pmuId);
        /// <summary>
        /// The caller passes the change as an Action on the PmuDevice instead of passing a modified
        /// entity.
        /// </summary>
        void UpdatePmuProperties(int pmuId, Action<PmuDevice> action);
        List<int> GetExistingNetworkIds();
    }
}
