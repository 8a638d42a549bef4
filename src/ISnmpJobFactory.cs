using System;
using System.Collections.Generic;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Removes scheduled SNMP jobs for a node, an interface, or by job id.
    /// </summary>
    public interface ISnmpJobFactory
    {
        ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        void DeleteScheduledJobsForInterface(int interfaceId);
        void DeleteScheduledJobsForNode(int nodeId);
        void RemoveJob(Guid jobId);
        /// <summary>
        /// Batch form of RemoveJob for several job ids.
        /// </summary>
        void RemoveJobs(List<Guid> jobIds);
    }
}
