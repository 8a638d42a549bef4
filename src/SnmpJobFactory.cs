using System;
using Unity;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.VisualBasic;
using ValteMex.JobEngine.Contract2;
using ValteMex.Logging;
using ValteMex.NPM.BusinessLayer.Discovery;
using ValteMex.NPM.Common.Discovery;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.Jobs;
using ValteMex.Orion.Common;
using ValteMex.Orion.Core.BusinessLayer;
using ValteMex.Orion.Core.BusinessLayer.Jobs;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;
using ValteMex.Orion.Core.Jobs2;
using ValteMex.Orion.Core.Models.Discovery;
using ValteMex.Orion.Discovery.Contract.DiscoveryPlugin;
using ValteMex.Orion.Discovery.Framework.Pluggability;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// A concrete implementation of the SnmpJobFactory interface
    /// </summary>
    internal class SnmpJobFactory : ISnmpJobFactory
    {

        private readonly Log log = new Log();
        private ICustomPollerAssignmentDAL customPollerAssignmentDAL;
        /// <summary>
        /// Unity injects this when the factory is resolved from the container; a factory created
        /// directly leaves it null and the schedule and delete methods then fail.
        /// </summary>
        [Dependency]
        public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL
        {
            get { return customPollerAssignmentDAL; }
            set { customPollerAssignmentDAL = value; }
        }

        /// <summary>
        /// Creates a job object that targets the SnmpJob for a node
        /// </summary>
        /// <param name="node">Node object from which to pull the job description information.</param>
        /// <param name="assignments">The node's custom poller assignments</param>
        /// <param name="pollers">All custom pollers.</param>
        /// <returns>A ScheduledJob object</returns>
        public List<JobEngine.ScheduledJob> CreateSnmpJobsForNode(Node node, CustomPollerAssignments assignments, CustomPollers pollers)
        {
            // Callers get null rather than an empty list both here and when no job is built, so
            // they must check for null.
            if (node.UnManaged)
            {
                log.DebugFormat("CreateSnmpJobForNode: node {0} is unmanaged, returning null", node.Id);
                return null;
            }
            string engineHostname;
            try
            {
                // An engine lookup failure other than ArgumentOutOfRangeException is not caught
                // and reaches the caller.
                engineHostname = JobEngineDAL.GetEngine(node.EngineID).HostName.ToLowerInvariant();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnFormat("Error when getting polling engine. {0}", ex);
                return null;
            }
            // int.Parse throws when either setting is missing or not a whole number; both values
            // are in minutes and seconds as the job engine expects them below.
            int jobTimeout = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SNMPJobTimeout"]);
            int timeOut = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SNMPTimeout"]);
            // there may be multiple requests with different polling intervals, so group them and create a job for each group
            Dictionary<int, List<SnmpRequest>> requestGroups = new Dictionary<int, List<SnmpRequest>>();
            foreach (var assignment in assignments)
            {
                // Assignments for other nodes and for the node's interfaces are skipped, so the
                // full assignment list can be passed in.
                if (assignment.NodeID == node.Id && assignment.InterfaceID == 0)
                {
                    CustomPoller poller = pollers.FindByID(assignment.CustomPollerID);
                    // Assignments whose poller is missing or disabled add no request; if none
                    // remain, no job is built.
                    if (poller != null && poller.Enabled)
                    {
                        SnmpRequest request = new SnmpRequest();
                        request.OID = poller.FullOID;
                        request.RequestID = assignment.CustomPollerAssignmentID;
                        // Throws ArgumentOutOfRangeException for an unrecognised get type, which
                        // the engine lookup handler above does not cover.
                        request.RequestType = MapCustomPollerSNMPGetType(poller.SNMPGetType);
                        request.IsTransform = poller.PollerType == CustomPollerType.Transform;

                        if (request.RequestType == SnmpRequestType.GetSubTree && poller.LabelType == CustomPollerLabelType.CustomOid)
                        {
                            //When an OID label is included in the request, the OID is included in the OID of the column in the DataTable generated by
                            //the Get Subtree request
                            request.OIDLabel = poller.LabelDetail;
                        }

                        //First try the custom poller level poll interval, then fallback to the node's value
                        int groupKey = poller.PollInterval > 0 ? poller.PollInterval : Convert.ToInt32(node.StatCollection.TotalMinutes);

                        if (!requestGroups.ContainsKey(groupKey))
                        {
                            requestGroups[groupKey] = new List<SnmpRequest>();
                        }

                        requestGroups[groupKey].Add(request);
                    }
                }
            }

            List<JobEngine.ScheduledJob> snmpJobs = new List<JobEngine.ScheduledJob>();

            // One job per distinct interval; every job in the list shares the node's address,
            // port, version and credentials.
            foreach (var requestGroup in requestGroups)
            {
                SnmpJobDescription description = new SnmpJobDescription();
                description.IPAddress = node.IpAddress;
                description.SNMPPort = node.SNMPPort;
                description.SNMPVersion = node.SNMPVersion;
                description.SNMPTimeout = timeOut;
                description.Requests = requestGroup.Value;
                JobEngine.JobDescription jobDesc = SnmpJob.CreateJobDescription(description);
                // The group key is in minutes, so key 5 schedules the job every five minutes.
                TimeSpan frequency = TimeSpan.FromMinutes(requestGroup.Key);

                // The node id is passed with the job so that its results can be matched back to
                // the node.
                JobEngine.ScheduledJob job = new JobEngine.ScheduledJob(jobDesc, frequency, "net.pipe://localhost/npm/jobengine2/scheduledjobsevents", node.Id.ToString());
                job.Job.TargetNode = new JobEngine.HostAddress(node.IpAddress, JobEngine.AddressType.IP);
                job.Job.Timeout = TimeSpan.FromMinutes(jobTimeout);
                job.Job.LegacyEngine = engineHostname;
                job.Job.JobNamespace = "npm";
                
                // Each job gets its own credential, encrypted afresh with the scheduler's current
                // public key.
                AddCredentials(job, node);

                snmpJobs.Add(job);
            }

            if (snmpJobs.Count < 1)
            {
                log.DebugFormat("CreateSnmpJobForNode: no assignments for node {0} returning null", node.Id);
                return null;
            }

            return snmpJobs;
        }

        /// <summary>
        /// Creates a NPM Discovery Plugin information object to be used for job creation.
        /// </summary>
        /// <returns>Discovery Plugin information</returns>
        public static DiscoveryPluginInfo GetNPMDiscoveryPluginInfo()
        {
            // Walks every installed module's discovery plugins and returns the info paired with
            // the first plugin that implements INpmDiscovery.
            var allModules = ModulesCollector.GetInstalledModules();

            var pluginInfos = new List<DiscoveryPluginInfo>();
            allModules.ForEach(module => module.DiscoveryPlugins.ToList().ForEach(pluginInfos.Add));

            var factory = new DiscoveryPluginFactory();
            var plugins = factory.GetPlugins(pluginInfos);
            IDictionary<IDiscoveryPlugin, DiscoveryPluginInfo> pairsOfPlugins =
                DiscoveryPluginHelper.CreatePairsPluginAndInfo(plugins, pluginInfos);

            foreach (IDiscoveryPlugin plugin in plugins)
            {
                if (plugin is INpmDiscovery)
                {
                    // Plugins are checked in the order the factory returns them, so with several
                    // matches the first one wins.
                    return pairsOfPlugins[plugin];
                }
            }

            //Just to be safe
            throw new InvalidOperationException();
        }

        private static string GetFullPathToModuleDiscoveryAssembly(DiscoveryPluginInfo dpi)
        {
            // Gives InstallPath\ModuleName\PluginAssemblyName.dll.
            var pathToPluginFolder = System.IO.Path.Combine(OrionConfiguration.InstallPath, dpi.ModuleName);
            return System.IO.Path.Combine(pathToPluginFolder, dpi.PluginAssemblyName + ".dll");
        }



        /// <summary>
        /// Creates a job object that targets the SnmpJob for a node
        /// </summary>
        /// <param name="node">Node object from which to pull the job description information.</param>
        /// <param name="doFullDiscovery">Whether a full Orion discovery should also be done during the job.</param>
        /// <returns>A JobEngine.ScheduledJob object</returns>
        public JobEngine.ScheduledJob CreateSnmpDiscoveryJobForNode(Node node, bool doFullDiscovery)
        {
            // setup job
            int jobTimeout = System.Convert.ToInt32(ConfigurationManager.AppSettings["SNMPJobTimeout"]);
            // Convert.ToInt32 returns 0 for a missing setting where int.Parse would throw, so a
            // missing timeout here becomes zero.
            int timeOut = System.Convert.ToInt32(ConfigurationManager.AppSettings["SNMPTimeout"]);

            // our job is always lite, and its values are always identical.
            // moving this to the app config will likely not help abstraction
            var modInfo = ModulesCollector.GetModuleInfo("NPM");

            // Takes the first plugin registered by the module and throws if the module registers
            // none.
            var npmDiscoveryPluginInfo = modInfo.DiscoveryPlugins[0];
            var description = new DiscoveryJobDescription
                            {
                                IPAddress = node.IpAddress,
                                SNMPPort = node.SNMPPort,
                                SNMPVersion = node.SNMPVersion,
                                SNMPTimeout = timeOut,
                                NPMPluginAssemblyName = NPMDiscoveryService.GetFullPathToModuleDiscoveryAssembly(npmDiscoveryPluginInfo),
                                NPMPluginTypeName = NPMDiscoveryService.GetLiteDiscoveryPluginName(npmDiscoveryPluginInfo),
                                SysObjectId = node.SysObjectID,
                                DoFullDiscovery = doFullDiscovery
                            };
            JobEngine.JobDescription jobDesc = DiscoveryJob.CreateJobDescription(description);

            // A zero frequency means the job is not repeated; it is meant to be run once via
            // SubmitDiscoveryJob.
            JobEngine.ScheduledJob job = new JobEngine.ScheduledJob(jobDesc, TimeSpan.Zero, "net.pipe://localhost/npm/jobengine2/discoveryevents", node.Id.ToString());
            job.Job.TargetNode = new JobEngine.HostAddress(node.IpAddress, JobEngine.AddressType.IP);
            job.Job.Timeout = TimeSpan.FromMinutes(jobTimeout);

            try
            {
                // The engine is looked up after the job is built, so a failed lookup discards that
                // work and returns null.
                job.Job.LegacyEngine = JobEngineDAL.GetEngine(node.EngineID).HostName.ToLowerInvariant();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnFormat("Error when getting polling engine. {0}", ex);
                return null;
            }

            job.Job.JobNamespace = "npm";
           
            AddCredentials(job, node);
            return job;
        }

        public void AddCredentials(JobEngine.ScheduledJob job, Node node)
        {
            // The public key comes from the scheduler, so credentials are encrypted for the job
            // engine that will use them and only the ciphertext travels with the job.
            using (IJobSchedulerHelper jsBl = JobScheduler.GetInstance())
            {
                string publicKey = jsBl.GetPublicKey();

                var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                rsa.FromXmlString(publicKey);
            
                job.Job.Credential = new JobEngine.Credential(
                    new ValteMex.Orion.Core.Common.Models.SnmpCredentialsV2(node.ReadOnlyCredentials),
                    rsa);
            }
        }

        /// <summary>
        /// Creates a job object that targets the SnmpJob for an interface
        /// </summary>
        /// <param name="_interface">Interface object from which to pull the job description information.</param>
        /// <param name="node">Node object from which to pull the job description information.</param>
        /// <param name="assignments">The node's custom poller assignments</param>
        /// <param name="pollers">All custom pollers.</param>
        /// <returns>A JobEngine.ScheduledJob object</returns>
        public List<JobEngine.ScheduledJob> CreateSnmpJobsForInterface(Interface _interface, Node node, CustomPollerAssignments assignments, CustomPollers pollers)
        {
            // Either the node or the interface being unmanaged suppresses all jobs for the
            // interface.
            if (node.UnManaged || _interface.UnManaged)
            {
                log.DebugFormat("CreateSnmpJobForInterface: node or interface is unmanaged, returning null");
                return null;
            }
            string engineHostname;
            try
            {
                engineHostname = JobEngineDAL.GetEngine(node.EngineID).HostName.ToLowerInvariant();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnFormat("Error when getting polling engine. {0}", ex);
                return null;
            }
            int jobTimeout = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SNMPJobTimeout"]);
            int timeOut = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SNMPTimeout"]);
            // there may be multiple requests with different polling intervals, so group them and create a job for each group
            Dictionary<int, List<SnmpRequest>> requestGroups = new Dictionary<int, List<SnmpRequest>>();
            foreach (var assignment in assignments)
            {
                // Both ids must match, so node-level assignments and those of other interfaces are
                // skipped.
                if (assignment.NodeID == node.Id && assignment.InterfaceID == _interface.InterfaceID)
                {
                    CustomPoller poller = pollers.FindByID(assignment.CustomPollerID);
                    if (poller != null && poller.Enabled)
                    {
                        SnmpRequest request = new SnmpRequest();
                        // The interface index is appended to the poller's base OID to address this
                        // interface's row, such as base OID plus ".3" for index 3.
                        request.OID = poller.OID + "." + _interface.InterfaceIndex.ToString();
                        request.RequestID = assignment.CustomPollerAssignmentID;
                        request.RequestType = MapCustomPollerSNMPGetType(poller.SNMPGetType);
                        request.IsTransform = poller.PollerType == CustomPollerType.Transform;

                        // Unlike the node method, the interface's StatCollection is converted
                        // directly rather than through TotalMinutes, so the fallback depends on
                        // that property's type.
                        int groupKey = poller.PollInterval > 0 ? poller.PollInterval : Convert.ToInt32(_interface.StatCollection);

                        if (!requestGroups.ContainsKey(groupKey))
                        {
                            requestGroups[groupKey] = new List<SnmpRequest>();
                        }

                        requestGroups[groupKey].Add(request);
                    }
                }
            }

            List<JobEngine.ScheduledJob> snmpJobs = new List<JobEngine.ScheduledJob>();

            foreach (var requestGroup in requestGroups)
            {
                SnmpJobDescription description = new SnmpJobDescription();
                description.IPAddress = node.IpAddress;
                description.SNMPPort = node.SNMPPort;
                description.SNMPVersion = node.SNMPVersion;
                description.SNMPTimeout = timeOut;
                description.Requests = requestGroup.Value;
                JobEngine.JobDescription jobDesc = SnmpJob.CreateJobDescription(description);
                TimeSpan frequency = TimeSpan.FromMinutes(requestGroup.Key);

                JobEngine.ScheduledJob job = new JobEngine.ScheduledJob(jobDesc, frequency, "net.pipe://localhost/npm/jobengine2/scheduledjobsevents", node.Id.ToString());
                job.Job.TargetNode = new JobEngine.HostAddress(node.IpAddress, JobEngine.AddressType.IP);
                job.Job.Timeout = TimeSpan.FromMinutes(jobTimeout);
                job.Job.LegacyEngine = engineHostname;
                job.Job.JobNamespace = "npm";
                
                AddCredentials(job, node);

                snmpJobs.Add(job);
            }

            if (snmpJobs.Count < 1)
            {
                // The message names CreateSnmpJobForNode although it is logged from the interface
                // method.
                log.DebugFormat("CreateSnmpJobForNode: no assignments for interface {0} returning null", _interface.ID);
                return null;
            }

            return snmpJobs;
        }

        /// <summary>
        /// Maps the SNMPGetType column value in the CustomPollers table to its corresponding SnmpRequestType enumeration value.
        /// </summary>
        /// <param name="snmpGetType">SNMPGetType column value.</param>
        /// <returns>SnmpRequestType enumeration value.</returns>
        private SnmpRequestType MapCustomPollerSNMPGetType(string snmpGetType)
        {
            // Matching ignores case, so "GetSubTree" and "getsubtree" map alike; null input throws
            // NullReferenceException.
            switch (snmpGetType.ToLowerInvariant())
            {
                case "get":
                    return SnmpRequestType.Get;
                case "getnext":
                    return SnmpRequestType.GetNext;
                case "getsubtree":
                    return SnmpRequestType.GetSubTree;
                default:
                    throw new ArgumentOutOfRangeException("snmpGetType", snmpGetType, "Only Get, GetNext, and GetSubtree are recognized.");
            }
        }


        /// <summary>
        /// Immediately executes the specified JobEngine job.
        /// </summary>
        /// <param name="job">Job to submit.</param>
        /// <returns>The ID of the newly scheduled job.</returns>
        public Guid SubmitDiscoveryJob(JobEngine.ScheduledJob job)
        {
            // An empty id always makes SubmitScheduledJob add a new job; the executeImmediately
            // flag only affects the update branch.
            return SubmitScheduledJob(Guid.Empty, job, true);
        }

        /// <summary>
        /// Schedules the job for a node.
        /// </summary>
        /// <param name="job">A ScheduledJob object.</param>
        /// <param name="nodeId">The node id.</param>
        /// <param name="executeImmediately">if set to <c>true</c> signifies the job should execute ASAP.</param>
        public void ScheduleJobForNode(JobEngine.ScheduledJob job, int nodeId, bool executeImmediately)
        {
            // Guid.Empty comes back when adding fails; it is not stored, so the node stays
            // without a job.
            Guid jobID = SubmitScheduledJob(Guid.Empty, job, executeImmediately);
            if (jobID == Guid.Empty) return;
            // The interval is the job's frequency in whole minutes, so a 5-minute job is recorded
            // under 5, matching the group key it was built from.
            int jobInterval = Convert.ToInt32(job.Frequency.TotalMinutes);
            this.CustomPollerAssignmentDAL.SetJobIDForNode(nodeId, jobInterval, jobID);
        }

        /// <summary>
        /// Schedules the job for an interface.
        /// </summary>
        /// <param name="job">A ScheduledJob object.</param>
        /// <param name="interfaceId">The interface id.</param>
        /// <param name="executeImmediately">if set to <c>true</c> signifies the job should execute ASAP.</param>
        public void ScheduleJobForInterface(JobEngine.ScheduledJob job, int interfaceId, bool executeImmediately)
        {
            Guid jobID = SubmitScheduledJob(Guid.Empty, job, executeImmediately);
            if (jobID == Guid.Empty) return;
            int jobInterval = Convert.ToInt32(job.Frequency.TotalMinutes);
            this.CustomPollerAssignmentDAL.SetJobIDForInterface(interfaceId, jobInterval, jobID);
        }

        /// <summary>
        /// Deletes any scheduled jobs for a node.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        public void DeleteScheduledJobsForNode(int nodeId)
        {
            List<Guid> jobIds = this.CustomPollerAssignmentDAL.GetJobIDsForNode(nodeId);
            if (jobIds.Count > 0)
            {
                // The engine jobs are removed before the stored ids are deleted; a failed removal
                // is only logged, so the ids are deleted anyway.
                RemoveJobs(jobIds);
                this.CustomPollerAssignmentDAL.DeleteJobIDsForNode(nodeId);
            }
        }

        /// <summary>
        /// Deletes any scheduled jobs for an interface.
        /// </summary>
        /// <param name="interfaceId">The interface id.</param>
        public void DeleteScheduledJobsForInterface(int interfaceId)
        {
            List<Guid> jobIds = this.CustomPollerAssignmentDAL.GetJobIDsForInterface(interfaceId);
            if (jobIds.Count > 0)
            {
                RemoveJobs(jobIds);
                this.CustomPollerAssignmentDAL.DeleteJobIDsForInterface(interfaceId);
            }
        }

        /// <summary>
        /// An empty jobId adds a new job; any other id is updated, and if the update fails a new
        /// job is added and its new id returned.
        /// </summary>
        private Guid SubmitScheduledJob(Guid jobId, JobEngine.ScheduledJob job, bool executeImmediately)
        {
            using (IJobSchedulerHelper jsBl = JobScheduler.GetInstance())
            {
                if (jobId == Guid.Empty)
                {
                    try
                    {
                        log.Debug("Adding new job to Job Engine");
                        return jsBl.AddJob(job);
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Unable to add new job to Job Engine. Exception: {0}", ex);
                        // Failures never propagate; callers see Guid.Empty instead.
                        return Guid.Empty;
                    }
                }
                else
                {
                    try
                    {
                        log.DebugFormat("Updating job definition in Job Engine ({0})", jobId);
                        jsBl.UpdateJob(jobId, job, executeImmediately);
                        return jobId;
                    }
                    catch (Exception)
                    {
                        log.DebugFormat("Unable to update job definition in Job Engine({0}", jobId);
                    }

                    try
                    {
                        log.InfoFormat("Updating job ({0}) failed, trying to add new job to Job Engine", jobId);
                        // The fallback adds a separate job with a new id and leaves the old id in
                        // the engine.
                        return jsBl.AddJob(job);
                    }
                    catch (Exception ex)
                    {

                        log.WarnFormat("Unable to add new job to Job Engine. Exception: {0}", ex);
                        return Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Removes a scheduled job.
        /// </summary>
        /// <param name="jobId">The id of the job to be removed.</param>
        public void RemoveJob(Guid jobId)
        {

            using (IJobSchedulerHelper jsBl = JobScheduler.GetInstance())
            {
                try
                {
                    log.DebugFormat("Removing job {0}", jobId);
                    jsBl.RemoveJob(jobId);
                }
                catch (Exception)
                {
                    log.DebugFormat("Unable to remove job {0} from Job Engine", jobId);
                }
            }
        }

        /// <summary>
        /// Removes a list of scheduled jobs.
        /// </summary>
        /// <param name="jobIds">A list containing the ids of the jobs to be removed.</param>
        public void RemoveJobs(List<Guid> jobIds)
        {

            using (IJobSchedulerHelper jsBl = JobScheduler.GetInstance())
            {
                // Each id has its own try block, so a failed removal does not stop the others.
                foreach (Guid jobId in jobIds)
                {
                    try
                    {
                        log.DebugFormat("Removing job {0}", jobId);
                        jsBl.RemoveJob(jobId);
                    }
                    catch (Exception ex)
                    {
                        log.DebugFormat("Unable to remove job {0} from Job Engine. Exception: {1}", jobId, ex);
                    }
                }
            }
        }

    }
}
