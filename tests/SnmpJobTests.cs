/*
 * Tests the SNMP job factory, the scheduled job watcher, the NPM poller data layer, the poller job
 * helper and discovery job creation, all against the live job engine. Helpers create pollers with
 * distinct OIDs, assignments, interfaces and nodes on a second engine. They build node or
 * interface jobs from all custom pollers and read a job's XML configuration back into its
 * description type. IsScheduled checks whether the engine still holds a job, and Text packs
 * several fields into one string for a single assertion. The watcher tests stop the plug-in while
 * setting up rows and jobs, start a watcher, then poll with WaitFor until the database and engine
 * show its work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using ValteMex.JobEngine;
using ValteMex.NPM.Common.Discovery;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.Jobs;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.Orion.Discovery.Contract.DiscoveryPlugin;
using Xunit;
using static ValteMex.NPM.Common.Models.NPMTechnology;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Another module's discovery plug-in, listed first in tests/App.config.
    /// </summary>
    public class OtherTestDiscoveryPlugin : IDiscoveryPlugin
    {
    }

    /// <summary>
    /// The NPM module's discovery plug-in in tests/App.config.
    /// </summary>
    public class NpmTestDiscoveryPlugin : IDiscoveryPlugin, INpmDiscovery
    {
    }

    [Collection("Plugin")]
    public class SnmpJobTests
    {
        /// <summary>
        /// Static, so it is shared across all test instances, and raised with
        /// Interlocked.Increment. Every poller made in a run therefore gets its own OID suffix,
        /// even across threads.
        /// </summary>
        private static int oid;
        private readonly PluginFixture host;
        private readonly SnmpJobFactory factory;
        private readonly ICustomPollerAssignmentDAL assignments;
        private readonly ICustomPollerDAL pollers;

        public SnmpJobTests(PluginFixture host)
        {
            this.host = host;
            factory = (SnmpJobFactory)host.Resolve<ISnmpJobFactory>();
            assignments = host.Resolve<ICustomPollerAssignmentDAL>();
            pollers = host.Resolve<ICustomPollerDAL>();
        }

        /// <summary>
        /// UniqueName gets a fresh guid each time. LabelDetail is set only for CustomOid labels,
        /// and a table request then reports it as its OIDLabel. An interval of 0 makes the job use
        /// the polled object's own interval.
        /// </summary>
        private CustomPoller AddPoller(string prefix, string getType, int interval, bool enabled = true, CustomPollerType type = CustomPollerType.STATUS, CustomPollerLabelType label = CustomPollerLabelType.NONE)
        {
            var poller = new CustomPoller
            {
                CustomPollerID = Guid.NewGuid(), UniqueName = "job" + Guid.NewGuid().ToString("N"), OID = "1.3.6.1.4.1.99." + Interlocked.Increment(ref oid),
                SNMPGetType = getType, NetObjectPrefix = prefix, PollerType = type, Enabled = enabled, TimeUnitID = 1, CustomPollerParserID = 1,
                PollInterval = interval, LabelType = label, LabelDetail = label == CustomPollerLabelType.CustomOid ? "1.3.6.1.2.1.2.2.1.2" : "",
                Description = "", MIB = "", GroupName = "", Format = "", Unit = "", Formula = ""
            };
            pollers.CreateNewCustomPoller(poller);
            return poller;
        }

        /// <summary>
        /// interfaceId stays 0 for a node assignment. Returns the new assignment id, which later
        /// appears as the RequestID of the request built from it.
        /// </summary>
        private Guid Assign(CustomPoller poller, int nodeId, int interfaceId = 0)
        {
            var assignment = new CustomPollerAssignment
            {
                CustomPollerAssignmentID = Guid.NewGuid(), AssignmentName = poller.UniqueName, CustomPollerID = poller.CustomPollerID, NodeID = nodeId, InterfaceID = interfaceId
            };
            assignments.CreateNewAssignment(assignment);
            return assignment.CustomPollerAssignmentID;
        }

        /// <summary>
        /// Adds engine 2 once and places the node on it, so that engine's server name shows up in
        /// the node's jobs.
        /// </summary>
        private static int OtherEngineNode(string caption, bool unmanaged = false)
        {
            Db.Scalar("IF NOT EXISTS (SELECT * FROM Engines WHERE EngineID=2) INSERT INTO Engines (EngineID, ServerName) VALUES (2, 'other-engine')");
            return Db.AddNode(caption, 2, unmanaged);
        }

        private int AddInterface(int nodeId, int index, bool unmanaged = false)
        {
            // StatCollection 7 is the interval, in minutes, that interface jobs use for pollers
            // whose own interval is 0.
            return host.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = nodeId, InterfaceIndex = index, Caption = "if" + index, StatCollection = 7, UnManaged = unmanaged });
        }

        private List<ScheduledJob> NodeJobs(int nodeId)
        {
            // Passes every custom poller. The result holds only those that the node's assignments
            // name.
            return factory.CreateSnmpJobsForNode(NodeDAL.GetNode(nodeId), assignments.GetAssignmentsForNode(nodeId), pollers.GetCustomPollers());
        }

        private List<ScheduledJob> InterfaceJobs(int interfaceId)
        {
            Interface iface = host.Resolve<IInterfaceDAL>().GetNpmInterface(interfaceId);
            return factory.CreateSnmpJobsForInterface(iface, NodeDAL.GetNode(iface.NodeID), assignments.GetAssignmentsForInterface(interfaceId), pollers.GetCustomPollers());
        }

        private static T Configuration<T>(ScheduledJob job)
        {
            // The job configuration is stored as XML text. Deserialising it into T recovers the
            // description the factory wrote.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(job.Job.JobDetailConfiguration));
        }

        private static ScheduledJob Job()
        {
            // A minimal five-minute job, used wherever the engine just needs a job to hold.
            return new ScheduledJob(new JobDescription(), TimeSpan.FromMinutes(5), "test", "0");
        }

        // The engine's UpdateJob throws for an id it does not hold.
        private static bool IsScheduled(Guid id)
        {
            // Each engine instance from GetInstance is disposed after use, as AddJob does too.
            using (var engine = JobScheduler.GetInstance())
            {
                try
                {
                    engine.UpdateJob(id, Job());
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
            }
        }

        private static Guid AddJob()
        {
            using (var engine = JobScheduler.GetInstance())
                return engine.AddJob(Job());
        }

        private static string Text(params object[] values)
        {
            return string.Join(" ", values);
        }

        private static string Text(SnmpRequest r)
        {
            // Fields are in the same order as the expected strings, e.g. "1.3.6.1.4.1.99.5 Get
            // False  <id>". The empty label leaves two spaces.
            return Text(r.OID, r.RequestType, r.IsTransform, r.OIDLabel, r.RequestID);
        }

        // The engine keeps the private key: check the credential is there and not plain text.
        private static void AssertEncryptedCredential(ScheduledJob job)
        {
            Assert.NotEmpty(job.Job.Credential.EncryptedBlocks);
            Assert.DoesNotContain("public", Encoding.UTF8.GetString(job.Job.Credential.EncryptedBlocks.SelectMany(b => b).ToArray()));
        }

        [Fact]
        public void NodeJobsGroupTheNodesEnabledAssignmentsByPollInterval()
        {
            int nodeId = OtherEngineNode("job-node");
            // Port 1161 and version 1 are set on the node to show they reach the job description.
            Db.Scalar("UPDATE Nodes SET AgentPort=1161, SNMPVersion=1 WHERE NodeID=@id", "@id", nodeId);
            CustomPoller get = AddPoller("N", "Get", 5), table = AddPoller("N", "GetSubTree", 5, type: CustomPollerType.Transform, label: CustomPollerLabelType.CustomOid);
            // next has interval 0, disabled is switched off, and onInterface is an "I" poller
            // assigned to an interface.
            CustomPoller next = AddPoller("N", "getnext", 0), disabled = AddPoller("N", "Get", 5, false), onInterface = AddPoller("I", "Get", 5);
            Guid getId = Assign(get, nodeId), tableId = Assign(table, nodeId), nextId = Assign(next, nodeId);
            Assign(disabled, nodeId);
            Assign(onInterface, nodeId, AddInterface(nodeId, 4));

            // Expects two jobs. The 5-minute job holds the Get and GetSubTree requests, and the
            // interval-0 poller gets a 10-minute job of its own. The disabled and interface
            // pollers add nothing.
            var jobs = NodeJobs(nodeId);

            Assert.Equal(new[] { 5.0, 10.0 }, jobs.Select(j => j.Frequency.TotalMinutes).OrderBy(m => m));
            var every5 = jobs.Single(j => j.Frequency.TotalMinutes == 5);
            var description = Configuration<SnmpJobDescription>(every5);
            Assert.Equal(Text(typeof(SnmpJob), "127.0.0.1", 1161, 1, 2000), Text(every5.Job.TypeName, description.IPAddress, description.SNMPPort, description.SNMPVersion, description.SNMPTimeout));
            // The table request is a transform that carries the label OID. Plain gets have
            // IsTransform false and an empty label, and each request's RequestID is its assignment
            // id.
            Assert.Equal(new[] { Text(get.OID, "Get", false, "", getId), Text(table.OID, "GetSubTree", true, table.LabelDetail, tableId) }.OrderBy(t => t),
                description.Requests.Select(Text).OrderBy(t => t));
            // "getnext" comes out as GetNext, whatever its case in the poller.
            Assert.Equal(Text(next.OID, "GetNext", false, "", nextId), Text(Configuration<SnmpJobDescription>(jobs.Single(j => j != every5)).Requests.Single()));
            string engine = Convert.ToString(Db.Scalar("SELECT ServerName FROM Engines WHERE EngineID=2")).ToLowerInvariant();
            // State is the node id, the job times out after two minutes against 2000 in the
            // description, and LegacyEngine is engine 2's server name in lower case.
            Assert.Equal(Text(nodeId, "127.0.0.1", TimeSpan.FromMinutes(2), engine, "npm"),
                Text(every5.State, every5.Job.TargetNode.Address, every5.Job.Timeout, every5.Job.LegacyEngine, every5.Job.JobNamespace));
            AssertEncryptedCredential(every5);
        }

        [Fact]
        public void ScheduledNodeJobsKeepOneIdPerIntervalUntilDeleted()
        {
            int nodeId = OtherEngineNode("schedule-node");
            Assign(AddPoller("N", "Get", 5), nodeId);
            Assign(AddPoller("N", "Get", 15), nodeId);
            var jobs = NodeJobs(nodeId);

            // The first round schedules without running at once and stores one id per interval.
            jobs.ForEach(j => factory.ScheduleJobForNode(j, nodeId, false));
            Guid replaced = assignments.GetJobIDsForNode(nodeId).First();
            // Scheduling again with true replaces each stored id with a new job. The count stays
            // at two and the first id is gone.
            jobs.ForEach(j => factory.ScheduleJobForNode(j, nodeId, true));
            List<Guid> ids = assignments.GetJobIDsForNode(nodeId);

            Assert.Equal(2, ids.Count);
            Assert.DoesNotContain(replaced, ids);
            // The new jobs are held by the engine. DeleteScheduledJobsForNode then removes both
            // the id rows and the engine's jobs.
            Assert.All(ids, id => Assert.True(IsScheduled(id)));
            factory.DeleteScheduledJobsForNode(nodeId);
            Assert.Empty(assignments.GetJobIDsForNode(nodeId));
            Assert.All(ids, id => Assert.False(IsScheduled(id)));
        }

        [Fact]
        public void InterfaceJobsAppendTheIndexAndAreScheduledAndDeletedPerInterface()
        {
            int nodeId = OtherEngineNode("if-job-node");
            // Uses interfaces with indexes 3 and 9, to show that jobs stay with their own
            // interface.
            int interfaceId = AddInterface(nodeId, 3), otherId = AddInterface(nodeId, 9);
            CustomPoller inOctets = AddPoller("I", "Get", 0);
            Guid assignmentId = Assign(inOctets, nodeId, interfaceId);
            Assign(AddPoller("I", "Get", 5), nodeId, otherId);
            Assign(AddPoller("N", "Get", 5), nodeId);

            // Only the index-3 interface's assignment counts. The other interface's assignment and
            // the node's assignment add nothing to its jobs.
            var job = InterfaceJobs(interfaceId).Single();

            // The poller's interval 0 falls back to the interface's StatCollection of 7 minutes.
            Assert.Equal(TimeSpan.FromMinutes(7), job.Frequency);
            // The interface index is appended to the poller OID, here ".3".
            Assert.Equal(Text(inOctets.OID + ".3", "Get", false, "", assignmentId), Text(Configuration<SnmpJobDescription>(job).Requests.Single()));
            factory.ScheduleJobForInterface(job, interfaceId, false);
            Guid id = assignments.GetJobIDsForInterface(interfaceId).Single();
            Assert.True(IsScheduled(id));
            factory.DeleteScheduledJobsForInterface(interfaceId);
            Assert.Empty(assignments.GetJobIDsForInterface(interfaceId));
            Assert.False(IsScheduled(id));
        }

        [Theory]
        [InlineData("unmanaged node")]
        [InlineData("unknown engine")]
        [InlineData("no enabled assignment")]
        [InlineData("unmanaged interface")]
        public void NoJobIsBuiltFor(string situation)
        {
            // Each case adds one obstacle: the node is unmanaged, the node moves to engine 987,
            // both pollers are disabled, or only the interface is unmanaged.
            int nodeId = OtherEngineNode("nojob-node", situation == "unmanaged node");
            if (situation == "unknown engine")
                Db.Scalar("UPDATE Nodes SET EngineID=987 WHERE NodeID=@id", "@id", nodeId);
            int interfaceId = AddInterface(nodeId, 1, situation == "unmanaged interface");
            bool enabled = situation != "no enabled assignment";
            Assign(AddPoller("N", "Get", 5, enabled), nodeId);
            Assign(AddPoller("I", "Get", 5, enabled), nodeId, interfaceId);

            // Both factory methods return null, not an empty list, when nothing can be polled.
            // With only the interface unmanaged, the node still gets its job, so that check is
            // skipped.
            if (situation != "unmanaged interface")
                Assert.Null(NodeJobs(nodeId));
            Assert.Null(InterfaceJobs(interfaceId));
        }

        [Fact]
        public void AnUnknownGetTypeThrows()
        {
            int nodeId = OtherEngineNode("walk-node");
            // Building the node's jobs with get type "Walk" throws ArgumentOutOfRangeException.
            Assign(AddPoller("N", "Walk", 5), nodeId);

            Assert.Throws<ArgumentOutOfRangeException>(() => NodeJobs(nodeId));
        }

        [Fact]
        public void RemoveJobIgnoresAnUnknownIdAndRemoveJobsGoesOnPastIt()
        {
            Guid first = AddJob(), second = AddJob(), third = AddJob();

            // Removing the same id a second time must not throw. RemoveJobs then goes on past the
            // already removed first and still removes third.
            factory.RemoveJob(first);
            factory.RemoveJob(first);
            factory.RemoveJobs(new List<Guid> { second, first, third });

            Assert.False(IsScheduled(second));
            Assert.False(IsScheduled(third));
        }

        // Passes every call on and records the schedule calls.
        private sealed class RecordingFactory : ISnmpJobFactory
        {
            private readonly ISnmpJobFactory inner;
            /// <summary>
            /// Entries read like "N42 True": kind and id, then the executeImmediately flag. A
            /// ConcurrentQueue is used because the watcher calls in while the test reads the queue.
            /// </summary>
            public readonly ConcurrentQueue<string> Scheduled = new ConcurrentQueue<string>();

            public RecordingFactory(ISnmpJobFactory inner)
            {
                this.inner = inner;
            }

            /// <summary>
            /// Not passed on to inner. Only the two schedule calls are recorded; every other call
            /// forwards unchanged.
            /// </summary>
            public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }
            public List<ScheduledJob> CreateSnmpJobsForNode(Node n, CustomPollerAssignments a, CustomPollers p) => inner.CreateSnmpJobsForNode(n, a, p);
            public List<ScheduledJob> CreateSnmpJobsForInterface(Interface i, Node n, CustomPollerAssignments a, CustomPollers p) => inner.CreateSnmpJobsForInterface(i, n, a, p);
            public void DeleteScheduledJobsForInterface(int id) => inner.DeleteScheduledJobsForInterface(id);
            public void DeleteScheduledJobsForNode(int id) => inner.DeleteScheduledJobsForNode(id);
            public void RemoveJob(Guid id) => inner.RemoveJob(id);
            public void RemoveJobs(List<Guid> ids) => inner.RemoveJobs(ids);

            public void ScheduleJobForNode(ScheduledJob job, int id, bool now)
            {
                Scheduled.Enqueue("N" + id + " " + now);
                inner.ScheduleJobForNode(job, id, now);
            }

            public void ScheduleJobForInterface(ScheduledJob job, int id, bool now)
            {
                Scheduled.Enqueue("I" + id + " " + now);
                inner.ScheduleJobForInterface(job, id, now);
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 500 ms until the condition holds or the time runs out. The final call
            // checks again, so a condition met right at the deadline still passes.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(500);
            return condition();
        }

        [Fact]
        public void WatcherRebuildsChangedAssignmentsJobsAndRemovesUnmanagedOnes()
        {
            // Stopping the plug-in keeps its watcher from acting on the rows and jobs set up
            // below.
            host.Plugin.Stop();
            try
            {
                int managed = Db.AddNode("watch-node"), unmanaged = Db.AddNode("watch-unmanaged", 1, true);
                int iface = AddInterface(managed, 2), dropped = AddInterface(managed, 3);
                Assign(AddPoller("N", "Get", 5), managed);
                Assign(AddPoller("N", "Get", 5), unmanaged);
                Assign(AddPoller("I", "Get", 5), managed, iface);
                Assign(AddPoller("I", "Get", 5), managed, dropped);
                var job = NodeJobs(managed).Single();
                // The same job is scheduled for the managed node, the unmanaged node and the
                // interface that will later be dropped. Each then has a job id that can be
                // replaced or removed.
                factory.ScheduleJobForNode(job, managed, false);
                factory.ScheduleJobForNode(job, unmanaged, false);
                factory.ScheduleJobForInterface(job, dropped, false);
                Guid old = assignments.GetJobIDsForNode(managed).Single(), ofUnmanaged = assignments.GetJobIDsForNode(unmanaged).Single();
                Guid ofDropped = assignments.GetJobIDsForInterface(dropped).Single();

                // Made as the plug-in makes it; the factory is wrapped to see executeImmediately.
                var watcher = (ScheduledJobWatcher)host.Resolve<IScheduledJobWatcher>();
                var recorder = new RecordingFactory(watcher.SnmpJobFactory);
                // The factory is swapped before Start, so every schedule call the watcher makes
                // goes through the recorder.
                watcher.SnmpJobFactory = recorder;
                watcher.Start();

                // On its first pass the watcher gives the managed node a new job, scheduled with
                // executeImmediately false. It also drops the unmanaged node's job entirely.
                Assert.True(WaitFor(() => !assignments.GetJobIDsForNode(managed).Contains(old) && assignments.GetJobIDsForNode(unmanaged).Count == 0, 20));
                Assert.True(IsScheduled(assignments.GetJobIDsForNode(managed).Single()));
                Assert.False(IsScheduled(old));
                Assert.False(IsScheduled(ofUnmanaged));
                Assert.Contains("N" + managed + " False", recorder.Scheduled);

                // Waits up to 90 seconds for these changes to take effect. The managed node gains
                // a 15-minute job, iface has 5 and 10-minute jobs, and the now unmanaged interface
                // loses its job.
                Assign(AddPoller("N", "Get", 15), managed);
                Assign(AddPoller("I", "Get", 10), managed, iface);
                Db.Scalar("UPDATE Interfaces SET UnManaged=1 WHERE InterfaceID=@id", "@id", dropped);

                Assert.True(WaitFor(() => assignments.GetJobIDsForInterface(iface).Count == 2 && assignments.GetJobIDsForInterface(dropped).Count == 0
                    && assignments.GetJobIDsForNode(managed).Count == 2, 90));
                Assert.False(IsScheduled(ofDropped));
                // Rebuilds after a change are scheduled with executeImmediately true. iface never
                // received a false call.
                Assert.Contains("N" + managed + " True", recorder.Scheduled);
                Assert.Contains("I" + iface + " True", recorder.Scheduled);
                Assert.DoesNotContain("I" + iface + " False", recorder.Scheduled);
            }
            finally
            {
                // Stopping and then starting returns the plug-in to one running state for the
                // other tests in the collection.
                host.Plugin.Stop();
                host.Plugin.Start();
            }
        }

        [Fact]
        public void RunningWatcherDropsTheJobOfADisabledPollerAndKeepsTheOthers()
        {
            // Declared outside try, so the values made while the plug-in is stopped remain usable
            // after it restarts.
            int nodeId, iface;
            CustomPoller every9;
            host.Plugin.Stop();
            try
            {
                nodeId = Db.AddNode("disable-node");
                iface = AddInterface(nodeId, 5);
                every9 = AddPoller("I", "Get", 9);
                Assign(every9, nodeId, iface);
                Assign(AddPoller("I", "Get", 60), nodeId, iface);
                Assign(AddPoller("N", "Get", 5), nodeId);
                // The interface's 9 and 60-minute jobs are scheduled before the restart. The
                // node's 5-minute job is left for the watcher to create.
                foreach (ScheduledJob job in InterfaceJobs(iface))
                    factory.ScheduleJobForInterface(job, iface, false);
            }
            finally
            {
                host.Plugin.Start();
            }
            // Reads the 9-minute job id straight from InterfaceCustomPollerJobs, picked out by its
            // interval.
            Guid job9 = (Guid)Db.Scalar("SELECT JobID FROM InterfaceCustomPollerJobs WHERE InterfaceID=@id AND PollInterval=9", "@id", iface);
            // The node's job shows that the watcher's first checks have run; the interface one
            // only takes note of its rows.
            Assert.True(WaitFor(() => assignments.GetJobIDsForNode(nodeId).Count == 1, 20));

            // Disabling that poller makes the watcher rebuild the interface's jobs. The 60-minute
            // job remains scheduled, and the 9-minute one leaves both the table and the engine.
            pollers.UpdateCustomPollerEnabledField(every9.CustomPollerID, false);

            Assert.True(WaitFor(() => assignments.GetJobIDsForInterface(iface).Count == 1, 75));
            Assert.Equal(60, Convert.ToInt32(Db.Scalar("SELECT PollInterval FROM InterfaceCustomPollerJobs WHERE InterfaceID=@id", "@id", iface)));
            Assert.True(IsScheduled(assignments.GetJobIDsForInterface(iface).Single()));
            Assert.False(IsScheduled(job9));
        }

        [Fact]
        public void NpmPollerIsInsertedUpdatedAndReadByNodeTechnologyAndMachine()
        {
            var dal = host.Resolve<INPMPollerDAL>();
            int nodeId = Db.AddNode("npm-node");
            // Baseline count, so the insert below can be checked as exactly one more.
            int before = dal.GetNPMPollers(FibreChannel, 3).Count;
            var poller = new NPMPoller { NodeID = nodeId, Technology = FibreChannel, Created = new DateTime(2024, 5, 1), LastPoll = new DateTime(2024, 5, 2), State = 1 };

            // A second InsertUpdateNPMPoller for the same node and technology updates the row
            // instead of adding one. The node ends with a single poller in state 3 that carries
            // the new JobID.
            dal.InsertUpdateNPMPoller(poller);
            poller.State = 3;
            poller.JobID = Guid.NewGuid();
            dal.InsertUpdateNPMPoller(poller);

            var read = dal.GetNPMPoller(nodeId, FibreChannel);
            Assert.Equal(new object[] { nodeId, poller.JobID, poller.Created, poller.LastPoll, 3 }, new object[] { read.NodeID, read.JobID, read.Created, read.LastPoll, read.State });
            Assert.Single(dal.GetNPMPollers(nodeId));
            Assert.Equal(before + 1, dal.GetNPMPollers(FibreChannel, 3).Count);
            Assert.Contains(nodeId, dal.GetNPMPollers(FibreChannel).Select(p => p.NodeID));
            // Filtering by this machine's name finds the poller for a node from Db.AddNode. In the
            // next test, a node on engine 2 is not found this way.
            Assert.NotNull(dal.GetNPMPoller(nodeId, FibreChannel, Environment.MachineName));

            poller.State = 4;
            poller.LastPoll = new DateTime(2024, 6, 1);
            // UpdateNPMPoller changes the state and LastPoll of the existing row.
            dal.UpdateNPMPoller(poller);
            read = dal.GetNPMPoller(nodeId, FibreChannel);
            Assert.Equal(new object[] { 4, poller.LastPoll }, new object[] { read.State, read.LastPoll });

            // DateTime.MinValue is stored as NULL. An insert that leaves LastPoll unset also
            // stores NULL.
            poller.LastPoll = DateTime.MinValue;
            dal.UpdateNPMPoller(poller);
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT LastPoll FROM NPM_Pollers WHERE NodeID=@id", "@id", nodeId));

            int never = Db.AddNode("npm-never-polled");
            dal.InsertUpdateNPMPoller(new NPMPoller { NodeID = never, Technology = FibreChannel, Created = DateTime.Now, State = 1 });
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT LastPoll FROM NPM_Pollers WHERE NodeID=@id", "@id", never));
        }

        [Fact]
        public void NpmPollersOfOtherEnginesMissingNodesOrOtherStatesAreLeftOut()
        {
            var dal = host.Resolve<INPMPollerDAL>();
            // missing is an id no node has.
            int other = OtherEngineNode("npm-other"), missing = int.MaxValue - 7;
            dal.InsertUpdateNPMPoller(new NPMPoller { NodeID = other, Technology = FibreChannel, Created = DateTime.Now, State = 80817 });
            dal.InsertUpdateNPMPoller(new NPMPoller { NodeID = missing, Technology = FibreChannel, Created = DateTime.Now, State = 80817 });
            int none = Db.AddNode("npm-none");
            // UpdateNPMPoller for a node that has no row adds none, so that node stays without a
            // poller.
            dal.UpdateNPMPoller(new NPMPoller { NodeID = none, Technology = FibreChannel, State = 80817 });

            // The engine-2 node's poller is found without a machine name, with an empty JobID
            // since none was set. It is not found when this machine's name is given.
            Assert.Null(dal.GetNPMPoller(other, FibreChannel, Environment.MachineName));
            Assert.Equal(Guid.Empty, dal.GetNPMPoller(other, FibreChannel).JobID);
            // A poller whose node does not exist is left out of the single lookup, the technology
            // list and the state query. The state query returns only the engine-2 node.
            Assert.Null(dal.GetNPMPoller(missing, FibreChannel));
            Assert.Null(dal.GetNPMPoller(none, FibreChannel));
            Assert.DoesNotContain(missing, dal.GetNPMPollers(FibreChannel).Select(p => p.NodeID));
            Assert.Equal(new[] { other }, dal.GetNPMPollers(FibreChannel, 80817).Select(p => p.NodeID));
            Assert.Empty(dal.GetNPMPollers(FibreChannel, 80818));
        }

        [Theory]
        [InlineData("none")]
        [InlineData("scheduled")]
        [InlineData("unknown")]
        public void CreateJobAddsUpdatesOrReplacesThePollersJob(string current)
        {
            var helper = (NPMPollerHelper)host.Resolve<INPMPollerHelper>();
            // "none" starts from an empty id, "scheduled" from a job the engine holds, and
            // "unknown" from a fresh guid the engine never had.
            Guid before = current == "none" ? Guid.Empty : current == "scheduled" ? AddJob() : Guid.NewGuid();
            var poller = new NPMPoller { JobID = before };

            // CreateJob updates a held job in place and keeps its id. From an empty or unknown id,
            // it adds a job and stores the new id on the poller.
            helper.CreateJob(poller, Job());

            Assert.True(IsScheduled(poller.JobID));
            Assert.Equal(current == "scheduled", poller.JobID == before);
            // RemoveJob takes the job off the engine and clears JobID. The second call, with an id
            // that is gone or was never held, clears it again without throwing.
            helper.RemoveJob(poller);
            Assert.Equal(Guid.Empty, poller.JobID);
            Assert.False(IsScheduled(before));
            poller.JobID = before;
            helper.RemoveJob(poller);
            Assert.Equal(Guid.Empty, poller.JobID);
        }

        [Fact]
        public void DiscoveryJobNamesTheNpmPluginAndIsSubmittedAsANewJob()
        {
            int nodeId = OtherEngineNode("discovery-node");
            // The SysObjectID set here should come back unchanged in the discovery description.
            Db.Scalar("UPDATE Nodes SET SysObjectID='1.3.6.1.4.1.8072.3.2.10' WHERE NodeID=@id", "@id", nodeId);

            // true requests a full discovery, which DoFullDiscovery reflects.
            var job = factory.CreateSnmpDiscoveryJobForNode(NodeDAL.GetNode(nodeId), true);

            var description = Configuration<DiscoveryJobDescription>(job);
            // Port and version are not set on this node and come out as 161 and 2. The plug-in
            // assembly is this test assembly under the install path's NPM folder, and its type is
            // the INpmDiscovery plug-in.
            Assert.Equal(Text("127.0.0.1", 161, 2, 2000, "1.3.6.1.4.1.8072.3.2.10", true, Path.Combine(OrionConfiguration.InstallPath, "NPM", "ValteMex.NPM.BusinessLayer.Tests.dll"), typeof(NpmTestDiscoveryPlugin)),
                Text(description.IPAddress, description.SNMPPort, description.SNMPVersion, description.SNMPTimeout, description.SysObjectId, description.DoFullDiscovery, description.NPMPluginAssemblyName, description.NPMPluginTypeName));
            // A discovery job has zero frequency, the node id as State, a two-minute timeout and
            // the npm namespace.
            Assert.Equal(Text(typeof(DiscoveryJob), TimeSpan.Zero, nodeId, TimeSpan.FromMinutes(2), "npm"), Text(job.Job.TypeName, job.Frequency, job.State, job.Job.Timeout, job.Job.JobNamespace));
            AssertEncryptedCredential(job);
            // Each submit adds a new engine job with its own id, even for the same job object.
            Guid first = factory.SubmitDiscoveryJob(job), second = factory.SubmitDiscoveryJob(job);
            Assert.True(first != second && IsScheduled(first) && IsScheduled(second));

            Db.Scalar("UPDATE Nodes SET EngineID=987 WHERE NodeID=@id", "@id", nodeId);
            // On engine 987, no discovery job is built and null is returned.
            Assert.Null(factory.CreateSnmpDiscoveryJobForNode(NodeDAL.GetNode(nodeId), false));
        }

        [Fact]
        public void NpmDiscoveryPluginInfoIsTheFirstInstalledPluginImplementingINpmDiscovery()
        {
            // The plug-in listed earlier is skipped because it lacks INpmDiscovery. The info names
            // module NPM, this test assembly and the NPM test plug-in type.
            var info = SnmpJobFactory.GetNPMDiscoveryPluginInfo();

            Assert.Equal(new[] { "NPM", "ValteMex.NPM.BusinessLayer.Tests", typeof(NpmTestDiscoveryPlugin).FullName },
                new[] { info.ModuleName, info.PluginAssemblyName, info.PluginTypeName });
        }
    }
}
