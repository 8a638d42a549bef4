using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NPM.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class AssignmentTests
    {
        private readonly PluginFixture host;
        private readonly ICustomPollerAssignmentDAL dal;

        public AssignmentTests(PluginFixture host)
        {
            this.host = host;
            dal = host.Resolve<ICustomPollerAssignmentDAL>();
        }

        private Guid NewPoller()
        {
            return PollerRows.New(host, "assign-" + Guid.NewGuid().ToString("N"));
        }

        private static void Same(IEnumerable<CustomPollerAssignment> actual, params CustomPollerAssignment[] expected)
        {
            Func<IEnumerable<CustomPollerAssignment>, IEnumerable<Guid>> ids = list => list.Select(a => a.CustomPollerAssignmentID).OrderBy(id => id);
            Assert.Equal(ids(expected), ids(actual));
        }

        [Fact]
        public void AssignmentIsCreatedReadUpdatedAndDeleted()
        {
            Guid poller = NewPoller();
            int node = PollerRows.Node("assign-node");
            int iface = PollerRows.Interface(host, node);
            CustomPollerAssignment assignment = PollerRows.Assign(host, poller, node);

            CustomPollerAssignment read = dal.GetCustomPollerAssignment(assignment.CustomPollerAssignmentID);
            Assert.Equal(new object[] { "a", poller, node, 0 }, new object[] { read.AssignmentName, read.CustomPollerID, read.NodeID, read.InterfaceID });

            assignment.AssignmentName = "renamed";
            assignment.InterfaceID = iface;
            dal.UpdateAssignment(assignment);
            dal.UpdateAssignment(null);
            read = dal.GetCustomPollerAssignment(assignment.CustomPollerAssignmentID);
            Assert.Equal(new object[] { "renamed", iface }, new object[] { read.AssignmentName, read.InterfaceID });

            dal.DeleteAssignment(assignment);
            Assert.Empty(dal.GetAssignmentsByCustomPollerID(poller));
        }

        [Fact]
        public void DeleteMatchesPollerNodeAndInterfaceNotTheId()
        {
            Guid poller = NewPoller();
            int node = PollerRows.Node("unassign-node");
            int iface = PollerRows.Interface(host, node);
            PollerRows.Assign(host, poller, node);
            PollerRows.Assign(host, poller, node);
            CustomPollerAssignment onInterface = PollerRows.Assign(host, poller, node, iface);
            CustomPollerAssignment otherPoller = PollerRows.Assign(host, NewPoller(), node);

            dal.DeleteAssignment(new CustomPollerAssignment { CustomPollerAssignmentID = Guid.NewGuid(), CustomPollerID = poller, NodeID = node });

            Same(dal.GetAssignmentsForNode(node), onInterface, otherPoller);
        }

        [Fact]
        public void LookupsSelectByIdPollerNodeAndInterface()
        {
            Guid poller = NewPoller();
            int node = PollerRows.Node("lookup-node");
            int iface = PollerRows.Interface(host, node);
            CustomPollerAssignment onNode = PollerRows.Assign(host, poller, node);
            CustomPollerAssignment onInterface = PollerRows.Assign(host, NewPoller(), node, iface);

            Assert.Equal(onNode.CustomPollerAssignmentID, dal.GetCustomPollerAssignmentForNode(node, poller).CustomPollerAssignmentID);
            Same(dal.GetAssignmentsByCustomPollerID(poller), onNode);
            Same(dal.GetAssignmentsByObjectsID(node, 0), onNode);
            Same(dal.GetAssignmentsByObjectsID(node, iface), onInterface);
            Same(dal.GetAssignmentsForNodeOnly(node), onNode);
            Same(dal.GetAssignmentsForInterface(iface), onInterface);
            Same(dal.GetAssignmentsForNode(node), onNode, onInterface);
            Same(dal.GetAssignmentsByAssignmentIDs(
                new List<string> { onNode.CustomPollerAssignmentID.ToString(), onInterface.CustomPollerAssignmentID.ToString(), Guid.NewGuid().ToString() }), onNode, onInterface);
        }

        [Fact]
        public void UnknownIdsThrowArgumentOutOfRange()
        {
            int node = PollerRows.Node("unknown-node");

            Assert.Throws<ArgumentOutOfRangeException>(() => dal.GetCustomPollerAssignment(Guid.NewGuid()));
            Assert.Throws<ArgumentOutOfRangeException>(() => dal.GetCustomPollerAssignmentForNode(node, Guid.NewGuid()));
        }

        [Fact]
        public void AllAssignmentsSkipRemovedNodesAndInterfaces()
        {
            Guid poller = NewPoller();
            int node = PollerRows.Node("all-node");
            int iface = PollerRows.Interface(host, node);
            int goneNode = PollerRows.Node("gone-node");
            int goneInterface = PollerRows.Interface(host, node, 2);
            var kept = new[] { PollerRows.Assign(host, poller, node), PollerRows.Assign(host, poller, node, iface) };
            PollerRows.Assign(host, poller, goneNode);
            PollerRows.Assign(host, poller, node, goneInterface);
            Db.Scalar("DELETE FROM Nodes WHERE NodeID=@id", "@id", goneNode);
            Db.Scalar("DELETE FROM Interfaces WHERE InterfaceID=@id", "@id", goneInterface);

            Same(dal.GetAllCustomPollerAssignments().Where(a => a.CustomPollerID == poller), kept);
        }

        [Fact]
        public void JobIdsAreKeptOnePerIntervalForNodesAndInterfaces()
        {
            int node = PollerRows.Node("jobs-node");
            int iface = PollerRows.Interface(host, node);
            Guid[] jobs = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

            dal.SetJobIDForNode(node, 5, jobs[0]);
            dal.SetJobIDForNode(node, 5, jobs[1]);
            dal.SetJobIDForNode(node, 10, jobs[2]);
            dal.SetJobIDForInterface(iface, 5, jobs[0]);
            dal.SetJobIDForInterface(iface, 5, jobs[2]);

            Assert.Equal(new[] { jobs[1], jobs[2] }.OrderBy(j => j), dal.GetJobIDsForNode(node).OrderBy(j => j));
            Assert.Equal(new[] { jobs[2] }, dal.GetJobIDsForInterface(iface));
            dal.DeleteJobIDsForNode(node);
            dal.DeleteJobIDsForInterface(iface);
            Assert.Empty(dal.GetJobIDsForNode(node));
            Assert.Empty(dal.GetJobIDsForInterface(iface));
        }

        [Fact]
        public void NodesWithoutJobsAreThoseWithAssignmentsAndNoJobRow()
        {
            int node = PollerRows.Node("nojob-node");
            int bare = PollerRows.Node("bare-node");
            PollerRows.Assign(host, NewPoller(), node);

            Assert.Contains(node, dal.GetNodesWithoutCustomPollerJobs());
            Assert.DoesNotContain(bare, dal.GetNodesWithoutCustomPollerJobs());
            dal.SetJobIDForNode(node, 10, Guid.NewGuid());
            Assert.DoesNotContain(node, dal.GetNodesWithoutCustomPollerJobs());
        }

        [Fact]
        public void JobExistsInEitherTableAndOnTheNamedEngineOnly()
        {
            int local = Db.AddNode("local-job-node", 1);
            int remote = PollerRows.Node("remote-job-node");
            int iface = PollerRows.Interface(host, remote);
            Guid nodeJob = Guid.NewGuid();
            Guid interfaceJob = Guid.NewGuid();
            dal.SetJobIDForNode(local, 5, nodeJob);
            dal.SetJobIDForInterface(iface, 5, interfaceJob);

            Assert.True(dal.CustomPollerJobExists(nodeJob));
            Assert.True(dal.CustomPollerJobExists(interfaceJob));
            Assert.False(dal.CustomPollerJobExists(Guid.NewGuid()));
            Assert.True(dal.CustomPollerJobExists(nodeJob, Environment.MachineName));
            Assert.False(dal.CustomPollerJobExists(nodeJob, "other-engine"));
            Assert.True(dal.CustomPollerJobExists(interfaceJob, "other-engine"));
            Assert.False(dal.CustomPollerJobExists(interfaceJob, Environment.MachineName));
        }

        [Fact]
        public void RowsOfAnAssignmentAreTheDistinctStatusRows()
        {
            CustomPollerAssignment assignment = PollerRows.Assign(host, NewPoller(), PollerRows.Node("rows-node"));
            Assert.Empty(dal.GetRowsByCustomPollerAssignment(assignment));
            var rows = new[] { "1", "2" }.Select(row => new CustomPollerStatistic(DateTime.Now, 1f, "x")
            {
                CustomPollerAssignmentID = assignment.CustomPollerAssignmentID, RowID = row
            }).ToList();
            host.Resolve<ICustomPollerStatusDAL>().RecordTableStatus(assignment.CustomPollerAssignmentID, rows, true);

            Assert.Equal(new[] { "1", "2" }, dal.GetRowsByCustomPollerAssignment(assignment).OrderBy(r => r));
        }
    }
}
