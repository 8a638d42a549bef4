/*
 * Exercises the interface data layer against a live database through the shared plug-in host. Most
 * tests add their own node with Db.AddNode and create interfaces through AddInterface. They then
 * check reads, lists, subtype filters, what deletion removes, bulk interval updates and how
 * interface statuses roll up to the node. The assignment DAL and the job factory come from the
 * same host, so an interface made here is visible to them. The last test checks that custom
 * pollers carry the database's time units.
 */
using System;
using System.Linq;
using ValteMex.JobEngine;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common.Models;
using Xunit;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Every class in the "Plugin" collection shares one host and none runs in parallel with
    /// another. This matters because some of them stop and restart the plug-in.
    /// </summary>
    [Collection("Plugin")]
    public class InterfaceTests
    {
        private readonly PluginFixture host;
        private readonly IInterfaceDAL dal;

        public InterfaceTests(PluginFixture host)
        {
            this.host = host;
            dal = host.Resolve<IInterfaceDAL>();
        }

        /// <summary>
        /// Name and caption are built from the index, so index 3 gives "eth3" and "Port 3". Returns
        /// the id that CreateNewInterface assigns. subType defaults to 0 and status to 1.
        /// </summary>
        private int AddInterface(int nodeId, int index, int subType = 0, int status = 1)
        {
            return dal.CreateNewInterface(new Interface
            {
                NodeID = nodeId, InterfaceIndex = index, InterfaceName = "eth" + index, Caption = "Port " + index,
                InterfaceSubType = subType, Status = status, StatCollection = 5
            });
        }

        [Fact]
        public void InterfaceIsCreatedReadListedAndDeletedWithItsAssignments()
        {
            int nodeId = Db.AddNode("if-node");
            int id = AddInterface(nodeId, 3);
            var assignments = host.Resolve<ICustomPollerAssignmentDAL>();
            // Ties a custom poller assignment to the interface, so the deletion below can be shown
            // to remove it as well.
            assignments.CreateNewAssignment(new CustomPollerAssignment
            {
                CustomPollerAssignmentID = Guid.NewGuid(), AssignmentName = "a", CustomPollerID = Guid.NewGuid(), NodeID = nodeId, InterfaceID = id
            });

            Interface read = dal.GetNpmInterface(id);
            Assert.Equal("Port 3", read.Caption);
            Assert.Equal(new[] { id }, dal.GetNodeInterfaces(nodeId).Select(i => i.InterfaceID));
            Assert.Contains(id, dal.GetInterfaces().Select(i => i.InterfaceID));

            // Deletes through the object read back. The overload that takes an id is used in the
            // next test.
            dal.DeleteInterface(read);

            Assert.Null(dal.GetNpmInterface(id));
            Assert.Empty(assignments.GetAssignmentsForInterface(id));
            // Deletion also writes exactly one Events row for the interface, with NetObjectType
            // 'I' and EventType 12.
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Events WHERE NetObjectID=@id AND NetObjectType='I' AND EventType=12", "@id", id)));
        }

        [Fact]
        public void DeleteAlsoRemovesTheInterfacesScheduledJobs()
        {
            int id = AddInterface(Db.AddNode("job-if-node"), 4);
            var assignments = host.Resolve<ICustomPollerAssignmentDAL>();
            // The last argument, false, schedules the job without running it at once. The factory
            // records the job id against the interface, and Single requires exactly one such id.
            host.Resolve<ISnmpJobFactory>().ScheduleJobForInterface(new ScheduledJob(new JobDescription(), TimeSpan.FromMinutes(5), "test", "0"), id, false);
            Guid jobId = assignments.GetJobIDsForInterface(id).Single();

            dal.DeleteInterface(id);

            Assert.Empty(assignments.GetJobIDsForInterface(id));
            // The engine's RemoveJob throws ArgumentOutOfRangeException for an id it no longer
            // holds. That shows DeleteInterface removed the job from the engine as well as
            // removing the id row.
            using (var engine = JobScheduler.GetInstance())
                Assert.Throws<ArgumentOutOfRangeException>(() => engine.RemoveJob(jobId));
        }

        [Fact]
        public void CreateReusesAnExistingInterfaceOnlyWhenAskedToCheck()
        {
            int nodeId = Db.AddNode("dup-node");
            int first = AddInterface(nodeId, 1);
            var again = new Interface { NodeID = nodeId, InterfaceIndex = 1, Caption = "again" };

            // With the check on, the existing interface with the same node and index is found and
            // its id returned. With it off, a second row is inserted, so the node lists two
            // indexes even though both are 1.
            Assert.Equal(first, dal.CreateNewInterface(again, true));
            Assert.NotEqual(first, dal.CreateNewInterface(again, false));
            Assert.Equal(2, dal.GetNodeInterfaceIndexes(nodeId).Count);
        }

        [Fact]
        public void DeleteOfAnUnknownIdChangesNothing()
        {
            int count = dal.GetInterfaceCount();
            // No interface has the id int.MaxValue. Deleting it must neither throw nor change the
            // count.
            dal.DeleteInterface(int.MaxValue);
            Assert.Equal(count, dal.GetInterfaceCount());
        }

        [Fact]
        public void SubtypeFiltersAndIdListsSelectTheirInterfaces()
        {
            int nodeId = Db.AddNode("subtype-node");
            int plain = AddInterface(nodeId, 2);
            int wireless = AddInterface(nodeId, 5, 3);

            // Only the subtype-3 interface matches subtype 3. The subtype-0 query returns the
            // plain interface's index, 2, and not its id.
            Assert.Equal(new[] { wireless }, dal.GetNodeInterfacesBySubType(nodeId, 3).Select(i => i.InterfaceID));
            Assert.Equal(new[] { 2 }, dal.GetNodeInterfaceIndexesBySubType(nodeId, 0));
            // Ids come back in ascending order: plain was created first, so it comes before
            // wireless.
            Assert.Equal(new[] { plain, wireless }, dal.GetSortedInterfaceIDs(nodeId));
            Assert.Equal(2, dal.GetInterfacesByIds(new[] { plain, wireless }).Count);
            // The unknown node id adds no rows, so only the real node's two interfaces are
            // counted.
            Assert.Equal(2, dal.GetNodesInterfaces(new[] { nodeId, int.MaxValue }).Count);
        }

        [Fact]
        public void BulkPollIntervalUpdateTouchesOnlyTheEnginesInterfaces()
        {
            // Makes sure an engine 2 row exists. The insert is skipped when another test has
            // already added it.
            Db.Scalar("IF NOT EXISTS (SELECT * FROM Engines WHERE EngineID=2) INSERT INTO Engines (EngineID, ServerName) VALUES (2, 'other-engine')");
            int local = AddInterface(Db.AddNode("engine1-node"), 1);
            int remote = AddInterface(Db.AddNode("engine2-node", 2), 1);

            // Arguments are interval 7 and engine 2. Only the interface on the engine-2 node gets
            // the new interval. The interface on the node from Db.AddNode's default engine keeps
            // its own.
            dal.BulkUpdateInterfacePollingInterval(7, 2);

            Assert.Equal(7, dal.GetNpmInterface(remote).PollInterval);
            Assert.NotEqual(7, dal.GetNpmInterface(local).PollInterval);
        }

        [Theory]
        [InlineData(new[] { 1, 1 }, ObjectStatus.Up)]
        [InlineData(new[] { 1, 2 }, ObjectStatus.Down)]
        [InlineData(new[] { 1, 0 }, ObjectStatus.Warning)]
        [InlineData(new int[0], ObjectStatus.Unknown)]
        public void ChildStatusFollowsTheWorstInterface(int[] statuses, ObjectStatus expected)
        {
            int nodeId = Db.AddNode("status-node");
            // Adds one interface per status, with indexes starting at 1. The empty case adds none.
            for (int i = 0; i < statuses.Length; i++)
                AddInterface(nodeId, i + 1, 0, statuses[i]);

            // Rolls up to the worst interface. {1,1} gives Up, a 2 makes the node Down, a 0 beside
            // a 1 gives Warning, and a node with no interfaces is Unknown.
            dal.RecomputeNodeChildStatus(nodeId);

            Assert.Equal((int)expected, Convert.ToInt32(Db.Scalar("SELECT ChildStatus FROM Nodes WHERE NodeID=@id", "@id", nodeId)));
        }

        [Fact]
        public void PollersCarryTheTimeUnitsOfTheDatabase()
        {
            var pollers = host.Resolve<ICustomPollerDAL>();
            Guid id = pollers.CreateNewCustomPoller(new CustomPoller
            {
                CustomPollerID = Guid.NewGuid(), UniqueName = "timeunits", OID = "1.3.6.1.2.1.1.3", SNMPGetType = "Get",
                NetObjectPrefix = "N", PollerType = CustomPollerType.RATE, TimeUnitID = 2, CustomPollerParserID = 1, Format = "", Unit = "", GroupName = "g",
                Description = "", MIB = "", Formula = "", LabelDetail = ""
            });

            // The poller holds the whole list of units, ids 1 to 4, not only its own unit 2. Each
            // unit's Seconds equals what TimeUnit.GetSeconds gives for its id.
            TimeUnits units = pollers.GetCustomPoller(id).TimeUnits;

            Assert.Equal(new[] { 1, 2, 3, 4 }, units.Select(u => u.ID));
            Assert.All(units, u => Assert.Equal(TimeUnit.GetSeconds(u.ID), u.Seconds));
        }
    }
}
