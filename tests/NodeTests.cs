/*
 * Tests the node-level data layer and the handlers around it. This covers NPM node reads with
 * optional interfaces and volumes, soft deletion of NPM_NODES rows through RowStatus, polling
 * flags taken from poller types, and EW entity lookup. It also covers interface pollers, cleanup
 * triggered by published information-service indications, and web resource queries that match
 * resource names or properties. Rows are inserted directly with Row.Add and checked with raw
 * queries through Db. Where shared tables may already hold rows, assertions filter on the new ids
 * or compare against a snapshot taken first.
 */
using System;
using System.Data;
using System.Linq;
using ValteMex.InformationService.Contract2;
using ValteMex.InformationService.Contract2.PubSub;
using ValteMex.NPM.Common.Enums;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common.Indications;
using Xunit;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Inserts a row of the values in column order; returns its identity.
    /// </summary>
    internal static class Row
    {
        public static long Add(string table, string columns, params object[] values)
        {
            var names = values.Select((v, i) => "@p" + i).ToArray();
            return Convert.ToInt64(Db.Scalar("INSERT INTO " + table + " (" + columns + ") VALUES (" + string.Join(", ", names) + ") SELECT SCOPE_IDENTITY()",
                names.SelectMany((n, i) => new[] { n, values[i] }).ToArray()));
        }
    }

    [Collection("Plugin")]
    public class NodeTests
    {
        private readonly PluginFixture host;
        private readonly INPMNodeDAL nodes;

        public NodeTests(PluginFixture host)
        {
            this.host = host;
            nodes = host.Resolve<INPMNodeDAL>();
        }

        private static string RowStatuses(int nodeId)
        {
            // Returns the node's NPM_NODES RowStatus values, sorted ascending and joined with
            // commas, e.g. "1,2". This lets a whole set of rows be compared in one assertion.
            return string.Join(",", Db.Table("SELECT RowStatus FROM NPM_NODES WHERE OrionNodeID=@n ORDER BY RowStatus", "@n", nodeId).Rows.Cast<DataRow>().Select(r => r[0]));
        }

        private static int AddPoller(string pollerType, string netObjectType, int netObjectId)
        {
            // NetObject is the type and id joined by a colon, e.g. "I:42". Returns the new
            // PollerID.
            return (int)Row.Add("Pollers", "PollerType, NetObject, NetObjectType, NetObjectID", pollerType, netObjectType + ":" + netObjectId, netObjectType, netObjectId);
        }

        [Fact]
        public void NpmNodeIsReadWithOptionsAndAnUnknownIdThrows()
        {
            int nodeId = Db.AddNode("npm-node");
            // Adds three interfaces to this node, plus one volume on this node and one on another
            // node, so the volume list must filter by node.
            foreach (int index in new[] { 1, 2, 3 })
                host.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = nodeId, InterfaceIndex = index, Caption = "port" + index });
            Row.Add("Volumes", "NodeID, Caption", nodeId, "C:");
            Row.Add("Volumes", "NodeID, Caption", Db.AddNode("other-node"), "D:");

            // The two flags choose which collection gets filled. Interfaces are filled only with
            // the first flag and volumes only with the second; the other list comes back empty,
            // not null.
            var withInterfaces = nodes.GetNPMNodeWithOptions(nodeId, true, false);
            var withVolumes = nodes.GetNPMNodeWithOptions(nodeId, false, true);
            Assert.Equal("npm-node", withInterfaces.Name);
            Assert.Equal(new[] { "port1", "port2", "port3" }, withInterfaces.Interfaces.Select(i => i.Caption).OrderBy(c => c));
            Assert.Empty(withInterfaces.Volumes);
            Assert.Equal(new[] { "C:" }, withVolumes.Volumes.Select(v => v.Caption));
            Assert.Empty(withVolumes.Interfaces);
            // An unknown node id throws ArgumentOutOfRangeException instead of returning null.
            Assert.Throws<ArgumentOutOfRangeException>(() => nodes.GetNPMNodeWithOptions(int.MaxValue, false, false));
        }

        [Theory]
        [InlineData("id")]
        [InlineData("node")]
        [InlineData("ids")]
        public void DeleteMarksOnlyTheLiveNpmRowsOfTheGivenNodesDeleted(string form)
        {
            // The first node gets one row at status 0 and one already at 1. The second node gets a
            // single row at 0.
            int first = Db.AddNode("npm-del-1"), second = Db.AddNode("npm-del-2");
            foreach (int[] row in new[] { new[] { first, 0 }, new[] { first, 1 }, new[] { second, 0 } })
                Row.Add("NPM_NODES", "OrionNodeID, RowStatus", row[0], row[1]);

            // Three forms are covered: delete by id, delete by the node object read back, or
            // delete a list holding both ids.
            if (form == "id")
                nodes.DeleteNPMNode(first);
            else if (form == "node")
                nodes.DeleteNPMNode(nodes.GetNPMNodeWithOptions(first, false, false));
            else
                nodes.DeleteNPMNodes(new[] { first, second });

            // Only rows at 0 are set to 2, so the first node's "0,1" becomes "1,2". The second
            // node changes only in the list form, which includes it.
            Assert.Equal(new[] { "1,2", form == "ids" ? "2" : "0" }, new[] { RowStatuses(first), RowStatuses(second) });
        }

        [Theory]
        [InlineData("N.Wireless.SNMP.Cisco", "N", true, false)]
        [InlineData("N.EnergyWise.SNMP.Cisco", "N", false, true)]
        [InlineData("N.Wireless.SNMP.Cisco", "I", false, false)]
        public void PollingFlagsFollowTheNodesPollerTypes(string pollerType, string netObjectType, bool wireless, bool energyWise)
        {
            int nodeId = Db.AddNode("npm-flags");
            // The flags come from the node's poller rows. The first poller type enables WL polling
            // and the second enables EW polling. The same first type on a NetObjectType of "I"
            // enables neither.
            AddPoller(pollerType, netObjectType, nodeId);

            Assert.Equal(new[] { wireless, energyWise }, new[] { nodes.IsWLPollingEnabled(nodeId), nodes.IsEWPollingEnabled(nodeId) });
        }

        [Fact]
        public void EnergyWiseEntityIsFoundAndLevelledWhileItsNpmNodeIsLive()
        {
            int nodeId = Db.AddNode("npm-ew");
            // The entity is keyed on the identity of the NPM_NODES row, not on the node id, with
            // interface index 4 and level 0.
            long record = Row.Add("NPM_NV_EW_ENTITY", "NPMNodeID, InterfaceIndex, EnergyWiseCurrentLevel", Row.Add("NPM_NODES", "OrionNodeID", nodeId), 4, 0);
            var port = new Interface { NodeID = nodeId, InterfaceIndex = 4 };
            Func<int> level = () => Convert.ToInt32(Db.Scalar("SELECT EnergyWiseCurrentLevel FROM NPM_NV_EW_ENTITY WHERE RecordID=@r", "@r", record));
            long found;

            // IsEWEntity matches on node and interface index and returns the entity's RecordID
            // through found. Index 5 has no entity.
            Assert.True(NPMNodeDAL.IsEWEntity(port, out found));
            Assert.Equal(record, found);
            Assert.False(NPMNodeDAL.IsEWEntity(new Interface { NodeID = nodeId, InterfaceIndex = 5 }, out found));
            // Sleep is stored as level 3.
            NPMNodeDAL.UpdateEWEntityPowerLevel(port, EnergyWiseLevel.Sleep);
            Assert.Equal(3, level());

            // Once the node's NPM row is marked deleted, the entity is no longer found. A Full
            // update then leaves the stored level at 3.
            nodes.DeleteNPMNode(nodeId);
            NPMNodeDAL.UpdateEWEntityPowerLevel(port, EnergyWiseLevel.Full);
            Assert.False(NPMNodeDAL.IsEWEntity(port, out found));
            Assert.Equal(3, level());
        }

        [Fact]
        public void InterfacePollersAreListedAndUnknownColumnsThrow()
        {
            var dal = host.Resolve<IPollerDAL>();
            int interfaceId = host.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = Db.AddNode("poller-node") });
            Func<string[]> listed = () => dal.GetPollersForInterfaceEx(interfaceId).Select(p => p.PollerType + " " + p.NetObjectType + ":" + p.NetObjectID).ToArray();
            // Pollers already listed for this interface id become the baseline, so only the
            // additions are checked.
            string[] before = listed();
            int errors = AddPoller("I.Errors", "I", interfaceId), traffic = AddPoller("I.Traffic", "I", interfaceId);
            // A node poller with the same numeric id must not show up in the interface's list.
            AddPoller("N.Details", "N", interfaceId);

            // Only the two "I" pollers are added, e.g. "I.Errors I:17" when the interface id is
            // 17.
            Assert.Equal(before.Concat(new[] { "I.Errors I:", "I.Traffic I:" }.Select(p => p + interfaceId)).OrderBy(p => p), listed().OrderBy(p => p));
#pragma warning disable 618
            var pollers = dal.GetPollersForInterface(interfaceId);
            // New rows have ids from errors upward, so older pollers with this NetObjectID are
            // left out of the comparison.
            Assert.Equal(new[] { errors, traffic }, pollers.Select(p => p.PollerID).Where(id => id >= errors).OrderBy(id => id));
            using (var cmd = ValteMex.Orion.Common.SqlHelper.GetTextCommand("SELECT PollerID, Enabled FROM Pollers"))
            using (IDataReader reader = ValteMex.Orion.Common.SqlHelper.ExecuteReader(cmd))
            {
                reader.Read();
                // CreatePoller throws ApplicationException when the reader holds only PollerID and
                // Enabled.
                Assert.Throws<ApplicationException>(() => dal.CreatePoller(reader));
            }
#pragma warning restore 618
        }

        [Theory]
        [InlineData(IndicationType.Deletion, "Orion.Nodes", "0 0 2")]
        [InlineData(IndicationType.Modification, "Orion.Nodes", "1 0 0")]
        [InlineData(IndicationType.Deletion, "Orion.Volumes", "1 2 0")]
        [InlineData(IndicationType.Modification, "Orion.NPM.Interfaces", "1 2 0")]
        [InlineData(IndicationType.Modification, null, "1 2 0")]
        [InlineData(IndicationType.Creation, "Orion.Nodes", "1 2 0")]
        public void PublishedNodeDeletionOrChangeCleansUpTheNode(IndicationType type, string instanceType, string left)
        {
            var assignments = host.Resolve<ICustomPollerAssignmentDAL>();
            // The node is unmanaged. It gets an NPM_NODES row, one interface and two assignments:
            // one for the node itself (InterfaceID 0) and one for the interface.
            int nodeId = Db.AddNode("notified", unmanaged: true);
            Row.Add("NPM_NODES", "OrionNodeID", nodeId);
            int interfaceId = host.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = nodeId, InterfaceIndex = 1 });
            foreach (int target in new[] { 0, interfaceId })
                assignments.CreateNewAssignment(new CustomPollerAssignment { CustomPollerAssignmentID = Guid.NewGuid(), AssignmentName = "a", CustomPollerID = Guid.NewGuid(), NodeID = nodeId, InterfaceID = target });

            InformationServiceHub.Publish(IndicationHelper.GetIndicationType(type), new PropertyBag(), new PropertyBag { { "InstanceType", instanceType }, { "NodeId", nodeId } });

            // The result reads as interface count, assignment count and row statuses. Deleting
            // Orion.Nodes gives "0 0 2": interfaces and assignments are gone and the NPM row is
            // marked 2. Modifying this unmanaged node removes only the assignments. Any other
            // instance type, a null type, or a creation leaves "1 2 0".
            Assert.Equal(left, host.Resolve<IInterfaceDAL>().GetNodeInterfaces(nodeId).Count + " " + assignments.GetAssignmentsForNode(nodeId).Count + " " + RowStatuses(nodeId));
        }

        [Fact]
        public void ANullSourceBagThrows()
        {
            // Publishing with a null source bag ends in NullReferenceException; it is not ignored.
            Assert.Throws<NullReferenceException>(() => InformationServiceHub.Publish(IndicationHelper.GetIndicationType(IndicationType.Modification), new PropertyBag(), null));
        }

        private static int AddResource(int viewId, string name, params string[] properties)
        {
            // Properties are read as name and value pairs, so i steps by two. Returns the new
            // resource id.
            int id = (int)Row.Add("Resources", "ViewID, ResourceName", viewId, name);
            for (int i = 0; i < properties.Length; i += 2)
                Row.Add("ResourceProperties", "ResourceID, PropertyName, PropertyValue", id, properties[i], properties[i + 1]);
            return id;
        }

        [Fact]
        public void ViewResourcesAreChosenByTheirNameFilters()
        {
            const string U = "Universal Device Poller";
            // Uses one more than the highest ViewID, so this view holds only the resources added
            // here.
            int view = Convert.ToInt32(Db.Scalar("SELECT ISNULL(MAX(ViewID), 0) + 1 FROM Resources"));
            int chart = AddResource(view, U + " Custom Chart");
            int tabular = AddResource(view, "Tabular " + U);
            int prefixed = AddResource(view, "Custom Tabular " + U + " Report");
            int gauge = AddResource(view, U + " Radial Gauge");
            foreach (string name in new[] { U + " MIN/MAX Chart", U + " Comparison Chart", U + " Gauge Report", "Old " + U + " Gauge" })
                AddResource(view, name);
            AddResource(view + 1, U + " Gauge");

            // Each query matches names within the view only. Charts take just "Custom Chart", not
            // the MIN/MAX or Comparison ones. Tabular takes both the "Tabular" name and the
            // "Custom Tabular ... Report" name. Gauges take just "Radial Gauge", not "Gauge
            // Report", "Old ... Gauge", or the plain "Gauge" on the next view.
            Assert.Equal(new[] { chart }, WebResourcesDAL.GetUDPChartResources(view).Select(r => r.ResourceID));
            Assert.Equal(new[] { tabular, prefixed }, WebResourcesDAL.GetUDPTabularResources(view).Select(r => r.ResourceID).OrderBy(id => id));
            Assert.Equal(new[] { gauge }, WebResourcesDAL.GetUDPGaugeResources(view).Select(r => r.ResourceID));
        }

        [Fact]
        public void PollerIdIsReadFromEitherPropertyAndItsResourcesDeleted()
        {
            string poller = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
            // The poller id sits in CustomPollerID, in Pollers, only in Title, or in both
            // properties. r3 names a different poller.
            int byId = AddResource(-1, "r1", "CustomPollerID", poller, "Title", "t");
            int byList = AddResource(-1, "r2", "Pollers", poller);
            int another = AddResource(-1, "r3", "CustomPollerID", other);
            int titled = AddResource(-1, "r4", "Title", poller);
            int both = AddResource(-1, "r5", "CustomPollerID", poller, "Pollers", poller);

            // A Title holding the guid is not read as a poller id, so the third result is null.
            Assert.Equal(new[] { poller, poller, null }, new[] { byId, byList, titled }.Select(WebResourcesDAL.GetPollerIDFromProperties));

            WebResourcesDAL.DeleteResourcesRelatedToPoller(new Guid(poller));

            Func<int, string> rows = id => Db.Scalar("SELECT COUNT(*) FROM Resources WHERE ResourceID=@r", "@r", id) + ":" + Db.Scalar("SELECT COUNT(*) FROM ResourceProperties WHERE ResourceID=@r", "@r", id);
            // A resource is deleted together with all its properties ("0:0") when either property
            // names the poller. The other poller's resource and the Title-only one keep their
            // single property ("1:1").
            Assert.Equal(new[] { "0:0", "0:0", "1:1", "1:1", "0:0" }, new[] { byId, byList, another, titled, both }.Select(rows));
        }
    }
}
