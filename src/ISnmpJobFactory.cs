/*
 * Declares building SNMP scheduled jobs for a node or interface from custom poller assignments and
 * pollers, scheduling a job against a node or interface id, and removing jobs by owner id or job
 * Guid.
 */
using System;
using System.Collections.Generic;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    public interface ISnmpJobFactory
    {
        ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        List<JobEngine.ScheduledJob> CreateSnmpJobsForNode(Node node, NPM.Common.Models.CustomPollerAssignments assignments, NPM.Common.Models.CustomPollers pollers);
        List<JobEngine.ScheduledJob> CreateSnmpJobsForInterface(Interface _interface, Node node, NPM.Common.Models.CustomPollerAssignments assignments, NPM.Common.Models.CustomPollers pollers);
        void ScheduleJobForNode(JobEngine.ScheduledJob job, int nodeId, bool executeImmediately);
        void ScheduleJobForInterface(JobEngine.ScheduledJob job, int interfaceId, bool executeImmediately);
        void DeleteScheduledJobsForInterface(int interfaceId);
        void DeleteScheduledJobsForNode(int nodeId);
        /// <summary>
        /// Jobs can be removed one at a time or as a list of Guids.
        /// </summary>
        void RemoveJob(Guid jobId);
        void RemoveJobs(List<Guid> jobIds);
    }
}
