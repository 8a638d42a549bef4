/*
 * Keeps the job engine's scheduled SNMP jobs for custom pollers in step with the database on this
 * server. Two query-change notifiers re-run queries over enabled node and interface poller
 * assignments whose engine's ServerName matches this machine. Each change event lists the changed
 * assignment IDs; the handlers turn these into a set of affected nodes or interfaces and rebuild
 * each one's jobs. A job rebuild creates the new jobs, deletes the old ones, then schedules the
 * new ones. Unmanaged objects only have their jobs deleted. The constructor reads the polling
 * interval from configuration, the Unity container injects the DAL properties, and Start then
 * begins polling.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using ValteMex.Orion.Core.BusinessLayer;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;
using Unity;
using ValteMex.JobEngine;
using ValteMex.NPM.Common.Models;
using ValteMex.Logging;
using ValteMex.NPM.Common;

namespace ValteMex.NPM.BusinessLayer
{
    internal class ScheduledJobWatcher : IScheduledJobWatcher
    {
        private static readonly Log log = new Log();
        private ICustomPollerAssignmentDAL customPollerAssignmentDAL;
        private IInterfaceDAL interfaceDAL;
        private ISnmpJobFactory snmpJobFactory;
        private ICustomPollerDAL customPollerDAL;
        private QueryChangeNotifier nodeChange;
        private QueryChangeNotifier interfaceChange;

        [Dependency]
        public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL
        {
            get { return this.customPollerAssignmentDAL; }
            set { this.customPollerAssignmentDAL = value; }
        }

        [Dependency]
        public IInterfaceDAL InterfaceDAL
        {
            get { return this.interfaceDAL; }
            set { this.interfaceDAL = value; }
        }

        [Dependency]
        public ISnmpJobFactory SnmpJobFactory
        {
            get { return this.snmpJobFactory; }
            set { this.snmpJobFactory = value; }
        }

        [Dependency]
        public ICustomPollerDAL CustomPollerDAL
        {
            get { return this.customPollerDAL; }
            set { this.customPollerDAL = value; }
        }

        /// <summary>
        /// The ID alias is the assignment ID; the handlers pass ChangedKeys to
        /// GetAssignmentsByAssignmentIDs as assignment IDs. PollInterval uses the poller's own
        /// interval when it is positive and otherwise the node's StatCollection.
        /// </summary>
        private string nodeAssignmentsQuery = string.Format(@"
SELECT cpa.CustomPollerAssignmentID AS ID, CASE WHEN cp.PollInterval>0 THEN cp.PollInterval ELSE n.StatCollection END AS PollInterval,  n.[IP_Address], n.[UnManaged], n.[EngineID], n.[Community], n.[SNMPVersion], n.[AgentPort] as [SNMPPort], n.[SNMPV3Username], n.[SNMPV3AuthKey], n.[SNMPV3PrivKey], n.[SNMPV3AuthMethod], n.[SNMPV3PrivMethod] 
FROM CustomPollerAssignment cpa
INNER JOIN CustomPollers cp ON (cpa.CustomPollerID=cp.CustomPollerID AND cp.[Enabled]=1 AND cp.NetObjectPrefix='N')
INNER JOIN Nodes n ON (n.NodeID = cpa.NodeID)
INNER JOIN Engines e ON (n.EngineID = e.EngineID)
WHERE e.ServerName='{0}'", Environment.MachineName);

        /// <summary>
        /// Same shape as the node query, but for interface assignments. It also returns both the
        /// interface's and the node's UnManaged flags, since the handler checks both.
        /// </summary>
        private string interfaceAssignmentsQuery = string.Format(@"
SELECT cpa.CustomPollerAssignmentID AS ID, CASE WHEN cp.PollInterval>0 THEN cp.PollInterval ELSE i.StatCollection END AS PollInterval, i.[InterfaceIndex], i.[UnManaged], n.[UnManaged] as NodeUnManaged, n.[IP_Address], n.[EngineID], n.[Community], n.[SNMPVersion], n.[AgentPort] as [SNMPPort], n.[SNMPV3Username], n.[SNMPV3AuthKey], n.[SNMPV3PrivKey], n.[SNMPV3AuthMethod], n.[SNMPV3PrivMethod]  
FROM CustomPollerAssignment cpa
INNER JOIN CustomPollers cp ON (cpa.CustomPollerID=cp.CustomPollerID AND cp.[Enabled]=1 AND cp.NetObjectPrefix='I')
INNER JOIN Interfaces i ON (i.InterfaceID = cpa.InterfaceID)
INNER JOIN Nodes n ON (n.NodeID = i.NodeID)
INNER JOIN Engines e ON (n.EngineID = e.EngineID)
WHERE e.ServerName='{0}'", Environment.MachineName);
        
        /// <summary>
        /// Causes the first interface change event to be ignored; later events are processed.
        /// </summary>
        private bool skipInterface = true;
        
        /// <summary>
        /// Captured at construction; the handlers compare event times against it to decide
        /// executeImmediately.
        /// </summary>
        private DateTime startTime = DateTime.Now;

        public ScheduledJobWatcher()
        {
            // The setting is a number of minutes shared by both notifiers; if it is missing or not
            // an integer, int.Parse throws and construction fails.
            int nodeAndInterfacePollInterval = int.Parse(ConfigurationManager.AppSettings["DevicePollerChangeWatch"]);
            this.nodeChange = new QueryChangeNotifier();
            this.nodeChange.SqlQuery = this.nodeAssignmentsQuery;
            this.nodeChange.PollingInterval = TimeSpan.FromMinutes(nodeAndInterfacePollInterval);
            // Events are raised asynchronously, so the two handlers can run on other threads and
            // may overlap.
            this.nodeChange.FireEventsAsynchronously = true;
            this.nodeChange.OnQueryChanged += OnNodeQueryChanged;

            this.interfaceChange = new QueryChangeNotifier();
            this.interfaceChange.SqlQuery = this.interfaceAssignmentsQuery;
            this.interfaceChange.PollingInterval = TimeSpan.FromMinutes(nodeAndInterfacePollInterval);
            this.interfaceChange.FireEventsAsynchronously = true;
            this.interfaceChange.OnQueryChanged += OnInterfaceQueryChanged;
        }

        /// <summary>
        /// Call this only after the Dependency properties are injected, because the change handlers
        /// use them as soon as events arrive.
        /// </summary>
        public void Start()
        { 
            this.nodeChange.Start();
            this.interfaceChange.Start();
        }

        private void OnNodeQueryChanged(
            object sender,
            QueryChangedEventArgs e)
        {
            bool executeImmediately = false;
            // New jobs run immediately only after one polling interval has passed since
            // construction. With a 5-minute interval, an event at 3 minutes schedules normally,
            // and an event at 6 minutes runs at once.
            if (DateTime.Now > this.startTime + this.nodeChange.PollingInterval)
            {
                executeImmediately = true;
            }

            CustomPollerAssignments assignmentsByAssignmentIDs = this.CustomPollerAssignmentDAL.GetAssignmentsByAssignmentIDs(e.ChangedKeys);
            CustomPollers allCustomPollers = this.CustomPollerDAL.GetCustomPollers();

            // A HashSet collapses several changed assignments on the same node, so each node is
            // rebuilt once per event.
            HashSet<int> nodes = new HashSet<int>();

            foreach (CustomPollerAssignment assignment in assignmentsByAssignmentIDs)
            {
                nodes.Add(assignment.NodeID);
            }

            foreach (int nodeId in nodes)
            {
                // Each node is re-read so the rebuild uses its current managed state and SNMP
                // settings.
                Node node = NodeDAL.GetNode(nodeId);

                if (node == null)
                {
                    //node was already removed => do nothing. Scheduled Job must have been removed in DeleteNode
                }
                else
                {
                    if (node.UnManaged)
                    {
                        //It is possible that some other threads (e.g. PredefinedCustomPollers) created or updated a scheduled job just before a node 
                        //changed to UnManaged. Because of that we need to delete jobs here again to make sure all jobs for unmanaged node are removed.
                        SnmpJobFactory.DeleteScheduledJobsForNode(nodeId);
                    }
                    else
	                {
                        // Every assignment for the node is loaded, not just the changed ones,
                        // because its jobs are rebuilt as a whole.
                        CustomPollerAssignments assignments = this.CustomPollerAssignmentDAL.GetAssignmentsForNode(nodeId);
            
                        this.ProcessNodeJobs(node, assignments, allCustomPollers, executeImmediately);
	                }
                }
            }
        }

        private void OnInterfaceQueryChanged(
            object sender,
            QueryChangedEventArgs e)
        {
            bool executeImmediately = false;
            if (DateTime.Now > this.startTime + this.interfaceChange.PollingInterval)
            {
                executeImmediately = true;
            }
            
            // The flag is cleared on this first event; that event's changes are not processed.
            if (this.skipInterface)
            {
                this.skipInterface = false;
                return;
            }

            CustomPollerAssignments assignmentsByAssignmentIDs = this.CustomPollerAssignmentDAL.GetAssignmentsByAssignmentIDs(e.ChangedKeys);
            CustomPollers allCustomPollers = this.CustomPollerDAL.GetCustomPollers();

            HashSet<int> interfaces = new HashSet<int>();

            foreach (CustomPollerAssignment assignment in assignmentsByAssignmentIDs)
            {
                interfaces.Add(assignment.InterfaceID);
            }

            foreach (int interfaceId in interfaces)
            {
                Interface iFace = this.InterfaceDAL.GetNpmInterface(interfaceId);

                if (iFace == null)
                {
                    //interface was already removed => do nothing. Scheduled Job must have been removed in DeleteInterface
                }
                else
                {
                    // The parent node is needed for its SNMP credentials and its managed state.
                    Node node = NodeDAL.GetNode(iFace.NodeID);

                    if (node == null)
                    {
                        //node was already removed => do nothing
                    }
                    else
                    {
                        // An interface loses its jobs when either it or its parent node is
                        // unmanaged.
                        if (node.UnManaged || iFace.UnManaged)
                        {
                            //It is possible that some other threads (e.g. PredefinedCustomPollers) created or updated a scheduled job just before a node 
                            //changed to UnManaged. Because of that we need to delete jobs here again to make sure all jobs for unmanaged node are removed.
                            this.SnmpJobFactory.DeleteScheduledJobsForInterface(interfaceId);
                        }
                        else
                        {
                            CustomPollerAssignments assignments = this.CustomPollerAssignmentDAL.GetAssignmentsForInterface(interfaceId);
                            this.ProcessInterfaceJobs(iFace, node, assignments, allCustomPollers, executeImmediately);
                        }
                                
                    }

                }
            }
        }

        private void ProcessNodeJobs(Node node, CustomPollerAssignments assignments, CustomPollers allCustomPollers, bool executeImmediately)
        {
            // The jobs are built before the old ones are deleted, so if building throws, the
            // existing jobs stay in place.
            List<ScheduledJob> scheduledJobs = this.SnmpJobFactory.CreateSnmpJobsForNode(node, assignments, allCustomPollers);
            
            this.SnmpJobFactory.DeleteScheduledJobsForNode(node.Id);

            foreach (ScheduledJob scheduledJob in scheduledJobs)
            {
                this.SnmpJobFactory.ScheduleJobForNode(scheduledJob, node.Id, executeImmediately);
            }
        }

         private void ProcessInterfaceJobs(Interface iFace, Node node, CustomPollerAssignments assignments, CustomPollers allCustomPollers, bool executeImmediately)
        {
            // Interface jobs need the node as well, for its address and credentials.
            List<ScheduledJob> scheduledJobs = this.SnmpJobFactory.CreateSnmpJobsForInterface(iFace, node, assignments, this.CustomPollerDAL.GetCustomPollers());
            
            this.SnmpJobFactory.DeleteScheduledJobsForInterface(iFace.ID);

            foreach (ScheduledJob scheduledJob in scheduledJobs)
            {
                // Each new job is registered under the interface ID, so a later
                // DeleteScheduledJobsForInterface can remove it.
                this.SnmpJobFactory.ScheduleJobForInterface(scheduledJob, iFace.ID , executeImmediately);
            }
        }
    }
}
