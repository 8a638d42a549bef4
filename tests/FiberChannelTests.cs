/*
 * Exercises the fibre channel data layer and the VSAN roll-up helper by inserting rows straight
 * into the unit, port, sensor, revision, VSAN, event, alert and poller tables. It then checks what
 * the DAL reads, rolls up, updates or deletes. Ports tie units to VSANs, and interfaces on the
 * same node are matched to ports by index, which is how the traffic, error and event rows of
 * interfaces reach a VSAN. The database is shared with other tests, so lists that span it are
 * filtered to the IDs a test created.
 */
using System;
using System.Data;
using System.Linq;
using ValteMex.NPM.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class FiberChannelTests
    {
        private readonly PluginFixture host;
        private readonly IFiberChannelDAL dal;

        public FiberChannelTests(PluginFixture host)
        {
            this.host = host;
            dal = host.Resolve<IFiberChannelDAL>();
        }

        /// <summary>
        /// The insert supplies ID itself, so the next ID is one more than the highest existing one,
        /// or 1 on an empty table. Load balancing type 2 is what the readers test expects to read
        /// back as SrcIdDestIdOxId.
        /// </summary>
        private static int AddVsan(int mediaType = 1)
        {
            int id = Convert.ToInt32(Db.Scalar("SELECT ISNULL(MAX(ID), 0) + 1 FROM NPM_VSANs"));
            Row.Add("NPM_VSANs", "ID, Name, MediaType, LoadBalancingType", id, "vsan", mediaType, 2);
            return id;
        }

        /// <summary>
        /// Saves a unit with type 4, state 2 and a null status, which the readers test expects back
        /// as Switch, Online and Unknown. The returned value serves as the unit ID.
        /// </summary>
        private static long AddUnit(int nodeId, string connUnitId = "u", int type = 4)
        {
            return Row.Add("NPM_FCUnits", "NodeID, ConnUnitID, Type, State, Status", nodeId, connUnitId, type, 2, null);
        }

        /// <summary>
        /// vsanId may be null for a port outside any VSAN. The defaults, type 8 and HWState 4, are
        /// read back as FPort and Active.
        /// </summary>
        private static void AddPort(long unitId, int index, int? vsanId, int type = 8)
        {
            Row.Add("NPM_FCPorts", "UnitID, [Index], Type, HWState, VsanID", unitId, index, type, 4, vsanId);
        }

        private static int AddInterface(int nodeId, int index)
        {
            return (int)Row.Add("Interfaces", "NodeID, InterfaceIndex", nodeId, index);
        }

        /// <summary>
        /// Writes a traffic row and an error row with the same timestamp. bps goes only to
        /// In_Averagebps, while count fills In_TotalBytes, Out_TotalPkts, In_Discards and
        /// Out_Errors alike, so one number can be checked in either roll-up table.
        /// </summary>
        private static void AddSamples(int nodeId, int interfaceId, DateTime time, double bps, double count)
        {
            Row.Add("InterfaceTraffic_Detail", "InterfaceID, NodeID, [DateTime], In_Averagebps, In_TotalBytes, Out_TotalPkts", interfaceId, nodeId, time, bps, count, count);
            Row.Add("InterfaceErrors_Detail", "InterfaceID, NodeID, [DateTime], In_Discards, Out_Errors", interfaceId, nodeId, time, count, count);
        }

        /// <summary>
        /// Reads the VSAN's newest rolled-up row from the Traffic or Errors detail table. kind and
        /// column are pasted into the SQL, so only the literal names used in these tests are
        /// passed.
        /// </summary>
        private static double Latest(string kind, string column, int vsanId)
        {
            return Convert.ToDouble(Db.Scalar("SELECT TOP 1 " + column + " FROM NPM_VSANs_" + kind + "_Detail WHERE ID=@id ORDER BY [DateTime] DESC", "@id", vsanId));
        }

        [Fact]
        public void HelperRollsUpSamplesSinceTheLaterOfTheLastRollUpAndOneTimerIntervalAgo()
        {
            // Moves every existing roll-up row 60 minutes back, so that earlier roll-ups are older
            // than one timer interval and that interval is the lower bound for the first check.
            Db.Scalar("UPDATE NPM_VSANs_Traffic_Detail SET [DateTime]=DateAdd(minute, -60, [DateTime]) UPDATE NPM_VSANs_Errors_Detail SET [DateTime]=DateAdd(minute, -60, [DateTime])");
            int nodeId = Db.AddNode("fc-rollup"), vsan = AddVsan(), idle = AddVsan();
            long unit = AddUnit(nodeId);
            // Ports 1 and 2 belong to vsan and port 3 to idle. Interface 3 gets no samples, so
            // idle has nothing to roll up.
            foreach (int index in new[] { 1, 2, 3 })
                AddPort(unit, index, index < 3 ? vsan : idle);
            int first = AddInterface(nodeId, 1), second = AddInterface(nodeId, 2);
            AddInterface(nodeId, 3);
            DateTime now = DateTime.Now;
            // The -10 minute sample lies before the window and must be ignored; the -8 and -1
            // minute samples lie inside it.
            AddSamples(nodeId, first, now.AddMinutes(-10), 1000, 1000);
            AddSamples(nodeId, first, now.AddMinutes(-8), 100, 1);
            AddSamples(nodeId, first, now.AddMinutes(-1), 300, 2);
            AddSamples(nodeId, second, now.AddMinutes(-1), 50, 4);

            host.Resolve<IFiberChannelHelper>().CheckVSANsInterfaces();

            // Bps is averaged per interface and then summed, (100 + 300) / 2 + 50 = 250, while
            // counts are summed, 1 + 2 + 4 = 7.
            Assert.Equal(new[] { 250.0, 7.0, 7.0 }, new[] { Latest("Traffic", "In_Averagebps", vsan),
                Latest("Traffic", "Out_TotalPkts", vsan), Latest("Errors", "In_Discards", vsan) });
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM NPM_VSANs_Traffic_Detail WHERE ID=@id", "@id", idle)));

            // The -30 second sample is recent but older than the first check's roll-up, so the
            // later bound excludes it. Only the sample one second ahead, with count 8, is rolled
            // up, which is why 8 is expected rather than 8 + 16 = 24.
            AddSamples(nodeId, second, now.AddSeconds(-30), 10, 16);
            AddSamples(nodeId, second, DateTime.Now.AddSeconds(1), 10, 8);
            host.Resolve<IFiberChannelHelper>().CheckVSANsInterfaces();

            Assert.Equal(new[] { 8.0, 8.0 }, new[] { Latest("Traffic", "In_TotalBytes", vsan), Latest("Errors", "Out_Errors", vsan) });
        }

        [Fact]
        public void ReadersMapRowsAndReadValuesTheEnumLacksAsUnknown()
        {
            // odd gets media type 9, unit other type 99, its port type 0 and its sensor type 42.
            // These values are expected to be absent from their enums, so each must read back as
            // Unknown.
            int nodeId = Db.AddNode("fc-readers"), vsan = AddVsan(), odd = AddVsan(9);
            long unit = AddUnit(nodeId, "conn-1"), other = AddUnit(nodeId, "conn-2", 99);
            AddPort(unit, 1, vsan);
            AddPort(unit, 2, vsan);
            AddPort(other, 7, odd, 0);
            // This sensor's type 4, characteristic 7 and status 3 are expected to read as "Fan
            // Airflow Ok"; the second sensor's null characteristic reads as Unknown.
            Row.Add("NPM_FCSensors", "UnitID, [Index], Type, Characteristic, Status", unit, 1, 4, 7, 3);
            Row.Add("NPM_FCSensors", "UnitID, [Index], Type, Characteristic, Status", other, 1, 42, null, 0);
            Row.Add("NPM_FCRevisions", "UnitID, [Index], RevisionID", other, 1, "5.2");

            FCUnit read = dal.GetFCUnit(unit);
            Assert.Equal(new object[] { "conn-1", FCUnitType.Switch, FCUnitState.Online, FCUnitStatus.Unknown }, new object[] { read.ConnUnitID, read.Type, read.State, read.Status });
            Assert.Equal(FCUnitType.Unknown, dal.GetFCUnit(nodeId, "conn-2").Type);
            // A null ConnUnitID matches no unit and gives null.
            Assert.Null(dal.GetFCUnit(nodeId, null));
            Assert.Equal(new[] { unit, other }, dal.GetFCUnits(nodeId).Select(u => u.ID).OrderBy(id => id));
            // Node-ID calls collect rows of every unit on the node. Calls given the long unit ID
            // return only that unit's rows, so the revision added to other leaves unit with none.
            Assert.Equal(new[] { 1, 2, 7 }, dal.GetFCPorts(nodeId).Select(p => p.Index).OrderBy(i => i));
            Assert.Equal(FCPortType.Unknown, dal.GetFCPorts(other).Single().Type);
            FCPort port = dal.GetFCPort(nodeId, 2);
            Assert.Equal(new object[] { FCPortHWState.Active, FCPortType.FPort, vsan }, new object[] { port.HWState, port.Type, port.VsanID });
            Assert.Equal(new[] { "Fan Airflow Ok", "Unknown Unknown Unknown" }, dal.GetFCSensors(nodeId).Select(s => s.Type + " " + s.Characteristics + " " + s.Status).OrderBy(s => s));
            Assert.Single(dal.GetFCSensors(unit));
            Assert.Equal("5.2", dal.GetFCRevisions(nodeId).Single().RevisionID);
            Assert.Empty(dal.GetFCRevisions(unit));
            Assert.Equal(new object[] { VsanLoadBalancingType.SrcIdDestIdOxId, VsanMediaType.Unknown }, new object[] { dal.GetVSAN(vsan).LoadBalancingType, dal.GetVSAN(odd).MediaType });
            Assert.Contains(vsan, dal.GetVSANs().Select(v => v.ID));
            // A node's VSANs are those reached through its ports, here one from each unit.
            Assert.Equal(new[] { vsan, odd }, dal.GetVSANs(nodeId).Select(v => v.ID).OrderBy(id => id));
        }

        [Fact]
        public void MembersAndEventsOfAVsanComeFromItsPortsInterfaces()
        {
            int nodeId = Db.AddNode("fc-members"), vsan = AddVsan();
            long unit = AddUnit(nodeId);
            // Ports are added out of index order and port 9 has no interface, yet the members are
            // expected as first then second, one per port with a matching interface.
            foreach (int index in new[] { 2, 1, 9 })
                AddPort(unit, index, vsan);
            int first = AddInterface(nodeId, 1), second = AddInterface(nodeId, 2);
            DateTime now = DateTime.Now;
            // Inserts an interface event (NetObjectType "I") on this node and returns the value
            // Row.Add gives, which the test later compares with EventID.
            Func<int, int, bool, double, long> addEvent = (interfaceId, type, acknowledged, minutes) =>
                Row.Add("Events", "EventTime, NetworkNode, NetObjectID, NetObjectType, EventType, Acknowledged", now.AddMinutes(minutes), nodeId, interfaceId, "I", type, acknowledged);
            addEvent(first, 10, false, -5);
            addEvent(second, 10, false, -4);
            addEvent(second, 11, false, -3);
            addEvent(second, 11, true, -2);
            // This event lies 3000 minutes back, outside the hour that every query below asks for.
            addEvent(second, 11, false, -3000);
            long newest = addEvent(first, 11, false, -1);

            DataTable members = dal.GetVSANMembers(vsan, null), events = dal.GetVSANEvents(vsan, 10, now.AddHours(-1), now, null);
            DataTable summary = dal.GetVSANEventsSummaryTable(vsan, now.AddHours(-1), now, null);
            Assert.Equal(new[] { "VSANMembers", "EventsTable", "EventsSummaryTable" }, new[] { members.TableName, events.TableName, summary.TableName });
            Assert.Equal(new object[] { first, second }, members.Rows.Cast<DataRow>().Select(r => r["InterfaceID"]));
            // Of the six events, the -3000 minute one falls outside the hour and the acknowledged
            // one is left out, leaving 4 rows and two of each type in the summary.
            Assert.Equal(4, events.Rows.Count);
            // With -1 as the VSAN and 1 as the second argument, the first row is expected to be
            // the newest event.
            Assert.Equal(newest, Convert.ToInt64(dal.GetVSANEvents(-1, 1, now.AddHours(-1), now, null).Rows[0]["EventID"]));
            Assert.Equal(new[] { "10:2", "11:2" }, summary.Rows.Cast<DataRow>().Select(r => r["EventType"] + ":" + r["Total"]));
        }

        [Theory]
        [InlineData(true, true, 2)]
        [InlineData(true, false, 1)]
        [InlineData(false, true, 3)]
        public void ActiveVsanAlertsShowAcknowledgedOnesOnlyWhenAsked(bool oneVsan, bool showAcknowledged, int expected)
        {
            int vsan = AddVsan(), other = AddVsan();
            Guid definition = Guid.NewGuid();
            Row.Add("AlertDefinitions", "AlertDefID, AlertName, ObjectType", definition, "VSAN down", "VSAN");
            // Each triple is {VSAN, acknowledged, state}, and only state 2 rows are expected to
            // count. One VSAN with acknowledged alerts shown gives 2 and without them gives 1; all
            // VSANs with them shown gives 3 by adding other's row.
            foreach (int[] a in new[] { new[] { vsan, 0, 2 }, new[] { vsan, 1, 2 }, new[] { vsan, 0, 1 }, new[] { other, 0, 2 } })
                Row.Add("AlertStatus", "AlertDefID, ActiveObject, ObjectType, TriggerTimeStamp, State, Acknowledged", definition, a[0] + "", "VSAN", DateTime.Now, a[2], a[1]);

            DataTable alerts = dal.GetActiveVSANAlertsTable(oneVsan ? vsan : (int?)null, showAcknowledged);

            Assert.Equal("advancedAlerts", alerts.TableName);
            // ActiveObject is stored as text, so IDs are compared as strings, and alerts left by
            // other tests are filtered out.
            var mine = alerts.Rows.Cast<DataRow>().Where(r => new[] { vsan + "", other + "" }.Contains(r["ObjectID"] + "")).ToList();
            Assert.Equal(expected, mine.Count);
        }

        [Fact]
        public void NpmPollersFollowTheFibreChannelPollersOfOneNodeOrAll()
        {
            // Each node gets one Pollers row of the given type, and the type string doubles as the
            // node caption.
            Func<string, int> addNode = pollerType =>
            {
                int id = Db.AddNode(pollerType);
                Row.Add("Pollers", "PollerType, NetObjectType, NetObjectID", pollerType, "N", id);
                return id;
            };
            int mds = addNode("N.FibreChannel.SNMP.CiscoMDS"), alliance = addNode("N.FibreChannel.SNMP.Alliance");
            int odd = addNode("N.FibreChannel.SNMP.Odd"), wireless = addNode("N.Wireless");
            // Joins each node's FibreChannel states with commas, so a node with no row shows as ""
            // and a duplicated row would show two values.
            Func<int[], string[]> states = ids => ids.Select(id => string.Join(",", Db.Table("SELECT State FROM NPM_Pollers WHERE NodeID=@n AND Technology='FibreChannel'", "@n", id)
                .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])))).ToArray();

            dal.UpdateNPMPollers(mds);
            Assert.Equal(new[] { "3", "" }, states(new[] { mds, alliance }));
            // Running the full update twice must still leave exactly one row per node.
            dal.UpdateNPMPollers(null);
            dal.UpdateNPMPollers(null);
            // The full update adds a row for every node with a FibreChannel poller type, "Odd"
            // included with its own state, and none for the wireless node.
            Assert.Equal(new[] { "3", "1", "-1", "" }, states(new[] { mds, alliance, odd, wireless }));

            // Removes mds's poller rows and the odd node itself before the next updates.
            Db.Scalar("DELETE FROM Pollers WHERE NetObjectID=@n AND NetObjectType='N' DELETE FROM Nodes WHERE NodeID=@o", "@n", mds, "@o", odd);
            dal.UpdateNPMPollers(alliance);
            // An update for one node leaves other nodes' rows alone, so mds keeps its state.
            Assert.Equal(new[] { "3" }, states(new[] { mds }));
            dal.UpdateNPMPollers(null);
            // The full update drops the rows of nodes that no longer have a FibreChannel poller or
            // no longer exist.
            Assert.Equal(new[] { "", "1", "" }, states(new[] { mds, alliance, odd }));
        }

        [Fact]
        public void DeleteOrphansRemovesUnitsOfDeletedNodesWithTheirPortsSensorsAndRevisions()
        {
            int kept = Db.AddNode("fc-kept"), gone = Db.AddNode("fc-gone");
            long goneUnit = AddUnit(gone);
            // Each unit gets one port, one sensor and one revision row at index 1.
            foreach (long unit in new[] { AddUnit(kept), goneUnit })
                foreach (string table in new[] { "NPM_FCPorts", "NPM_FCSensors", "NPM_FCRevisions" })
                    Row.Add(table, "UnitID, [Index]", unit, 1);
            Db.Scalar("DELETE FROM Nodes WHERE NodeID=@n", "@n", gone);

            dal.DeleteOrphans();

            Assert.Null(dal.GetFCUnit(goneUnit));
            // The deleted node's ports, sensors and revisions go with its unit, while the kept
            // node keeps all three.
            Assert.All(new[] { "NPM_FCPorts", "NPM_FCSensors", "NPM_FCRevisions" }, t => Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM " + t + " WHERE UnitID=@u", "@u", goneUnit))));
            Assert.Equal(new[] { 1, 1, 1 }, new[] { dal.GetFCPorts(kept).Count, dal.GetFCSensors(kept).Count, dal.GetFCRevisions(kept).Count });
        }
    }
}
