/*
 * User command that carries a burst request into the device pipeline and collects the resulting
 * statuses; the manager fills RequestStatuses, so the caller reads them after the command is
 * handled.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Concentrator.BurstRequests.UserCommands;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.Concentrator.BurstRequests.UserCommands
{
    public class BurstRequestUserCommand : IBurstRequestUserCommand
    {
        private readonly UserRequestInfo _reqInfo;

        public BurstRequestUserCommand(UserRequestInfo reqInfo)
        {
            _reqInfo = reqInfo;
        }

        public UserRequestInfo Request
        {
            get { return _reqInfo; }
        }

        public IList<BurstRequestStatus> RequestStatuses
        {
            get { return _reqStatuses; }
        }

        /// <summary>
        /// Starts empty for each command, and the getter hands out this same list for the manager
        /// to append to.
        /// </summary>
        private readonly IList<BurstRequestStatus> _reqStatuses = new List<BurstRequestStatus>();
    }
}
