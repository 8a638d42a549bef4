/*
 * Checks the custom poller view queries against recorded status. It covers chart data averaged per
 * interval, top-N and status summary tables, per-node and per-interface current values, tabular
 * grids, row id lists and row labels. Each test creates uniquely named pollers and assignments
 * through Pollers, records values through ICustomPollerStatusDAL, and reads them back through
 * ICustomPollerDAL. Times are fixed around T0, so interval boundaries and expected values can be
 * worked out by hand. Rows, Column and Numbers only shape the input and output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Unity;
using ValteMex.NPM.Common.Models;
using Xunit;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class ViewDataTests
    {
        /// <summary>
        /// Chart intervals are counted from this fixed UTC time, so T0 is also the DateTime of the
        /// first bucket.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Passed as the limitation list when nothing is to be filtered; the asserts then expect
        /// every assignment to be returned.
        /// </summary>
        private static readonly List<int> NoLimits = new List<int>();
        private readonly ICustomPollerDAL dal;
        private readonly ICustomPollerStatusDAL status;

        public ViewDataTests(PluginFixture host)
        {
            dal = host.Resolve<ICustomPollerDAL>();
            status = host.Resolve<ICustomPollerStatusDAL>();
        }

        /// <summary>
        /// Builds one statistic per (row id, value) pair and records them as one table poll. The
        /// raw value and the rate both get the value, and the status text is "v" plus the value.
        /// For example, ("2", 20) gives row 2 with status "v20", which the tabular test reads back.
        /// </summary>
        private void Rows(Guid assignment, DateTime time, bool history, params object[] rowIdAndValue)
        {
            var rows = new List<CustomPollerStatistic>();
            for (int i = 0; i < rowIdAndValue.Length; i += 2)
            {
                float value = Convert.ToSingle(rowIdAndValue[i + 1]);
                rows.Add(new CustomPollerStatistic(time, value, value, "v" + value) { RowID = (string)rowIdAndValue[i], CustomPollerAssignmentID = assignment });
            }
            // The history flag is true wherever chart data is read afterwards.
            status.RecordTableStatus(assignment, rows, history);
        }

        private static object[] Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        private static double[] Numbers(DataTable table, string column)
        {
            return Column(table, column).Select(Convert.ToDouble).ToArray();
        }

        [Fact]
        public void EveryChartGivesTheAveragesPerIntervalOfTheRecordedHistory()
        {
            int nodeId = PollerRows.Node("chart-node");
            int ifId = Pollers.Interface(nodeId, 1);
            CustomPoller poller = Pollers.Create("chart", CustomPollerType.RATE, prefix: "I");
            Guid a = Pollers.Assign(poller, nodeId, ifId);
            // Uses 15-minute buckets from T0 to T0+29. The sample at -30 lies before the range and
            // is dropped. Samples at 0 and 5 fall in the first bucket (average 15), and the sample
            // at 20 falls in the second (average 40).
            int[] minutes = { -30, 0, 5, 20 };
            float[] rates = { 1000, 10, 20, 40 };
            for (int i = 0; i < minutes.Length; i++)
                status.RecordScalarStatus(a, T0.AddMinutes(minutes[i]), rates[i], rates[i], rates[i], "r", true);
            Guid id = poller.CustomPollerID;
            DateTime end = T0.AddMinutes(29);
            // Nine queries cover node, interface and summary scope, each as a plain, min/max/avg
            // or comparison chart. All must give the same buckets.
            var charts = new[]
            {
                dal.GetCustomPollerNodeChartData(id, T0, end, 15, null, nodeId, null),
                dal.GetCustomPollerInterfaceChartData(id, T0, end, 15, null, ifId, null),
                dal.GetCustomPollerSummaryChartData(id, T0, end, 15, null, null),
                dal.GetCustomPollerNodeMinMaxAvgChartData(id, T0, end, 15, null, nodeId, ""),
                dal.GetCustomPollerInterfaceMinMaxAvgChartData(id, T0, end, 15, null, ifId, ""),
                dal.GetCustomPollerSummaryMinMaxAvgChartData(id, T0, end, 15, null, ""),
                dal.GetCustomPollerNodeComparisonChartData(id, T0, end, 15, null, nodeId, ""),
                dal.GetCustomPollerInterfaceComparisonChartData(id, T0, end, 15, null, ifId, ""),
                dal.GetCustomPollerSummaryComparisonChartData(id, T0, end, 15, null, "")
            };

            foreach (DataSet chart in charts)
            {
                // A scalar poller gives exactly one table.
                DataTable table = chart.Tables.Cast<DataTable>().Single();
                Assert.Equal(new object[] { T0, T0.AddMinutes(15) }, Column(table, "DateTime"));
                // Only the value columns a chart actually has are checked. Min and Max are
                // expected to hold the bucket averages 15 and 40, not 10 and 20.
                foreach (string column in new[] { "Rate", "Average", "Min", "Max" }.Where(table.Columns.Contains))
                    Assert.Equal(new[] { 15.0, 40.0 }, Numbers(table, column));
                // Total is a sum: 30 in the first bucket is 10 + 20, and the second bucket holds
                // only 40.
                if (table.Columns.Contains("Total"))
                    Assert.Equal(new[] { 30.0, 40.0 }, Numbers(table, "Total"));
            }
            // A node without an assignment gives a table with no rows, not a DataSet without
            // tables.
            Assert.Empty(dal.GetCustomPollerNodeChartData(id, T0, end, 15, null, PollerRows.Node("other-node"), null).Tables[0].Rows);
        }

        [Fact]
        public void TableChartsGiveOneTablePerRowUnlessOneRowIsAsked()
        {
            int nodeId = PollerRows.Node("table-chart-node");
            CustomPoller poller = Pollers.Create("table-chart", CustomPollerType.RATE, "GetSubTree");
            Guid a = Pollers.Assign(poller, nodeId);
            // Row "1" records 5 then 15 and row "2" records 7 then 9, all inside one 15-minute
            // bucket, so their averages are 10 and 8.
            Rows(a, T0, true, "1", 5, "2", 7);
            Rows(a, T0.AddMinutes(1), true, "1", 15, "2", 9);

            DataSet all = dal.GetCustomPollerNodeChartData(poller.CustomPollerID, T0, T0.AddMinutes(10), 15, null, nodeId, null);
            // Passing row id "2" to the summary chart returns only that row's table.
            DataSet one = dal.GetCustomPollerSummaryChartData(poller.CustomPollerID, T0, T0.AddMinutes(10), 15, null, "2");

            // Each row gets its own table with one bucket, and that table's Label holds the row
            // id.
            var averages = all.Tables.Cast<DataTable>().ToDictionary(t => (string)t.Rows.Cast<DataRow>().Single()["Label"], t => Numbers(t, "Average").Single());
            Assert.Equal(new Dictionary<string, double> { { "1", 10 }, { "2", 8 } }, averages);
            Assert.Equal(8, Numbers(one.Tables.Cast<DataTable>().Single(), "Average").Single());
        }

        [Theory]
        [InlineData(CustomPollerType.RATE, "desc", new[] { 3.0, 2.0 })]
        [InlineData(CustomPollerType.RATE, " ASC", new[] { 1.0, 2.0 })]
        [InlineData(CustomPollerType.STATUS, "DESC", new[] { 3.0, 2.0 })]
        [InlineData(CustomPollerType.STATUS, null, new[] { 1.0, 2.0 })]
        public void TopXXGivesTheFirstRecordsInTheAskedOrder(CustomPollerType type, string order, double[] expected)
        {
            CustomPoller poller = Pollers.Create("top", type, timeUnit: 2);
            foreach (int value in new[] { 1, 3, 2 })
            {
                Guid a = Pollers.Assign(poller, PollerRows.Node("top-" + value));
                // Three nodes record 1, 3 and 2. Rate pollers also get the value as their rate;
                // status pollers get it only as the raw value.
                status.RecordScalarStatus(a, T0, type == CustomPollerType.RATE ? value : (float?)null, null, value, value.ToString(), false);
            }

            // Asks for the top 2. The cases show that case and a leading space are ignored and
            // that null sorts ascending: "desc" and "DESC" give 3, 2, while " ASC" and null give
            // 1, 2.
            DataTable top = dal.GetCustomPollerTopXXResourceData(2, type, poller.CustomPollerID, order, NoLimits);

            // A rate is shown per time unit (a minute here).
            double unit = type == CustomPollerType.RATE ? 60 : 1;
            // Rates come back multiplied by 60 for this time unit, so a stored 3 reads as 180.
            Assert.Equal(expected, Numbers(top, "CurrentStatus").Select(v => v / unit));
        }

        [Fact]
        public void TopXXWithALimitationListsOnlyItsNodes()
        {
            CustomPoller poller = Pollers.Create("top-limited", CustomPollerType.RATE);
            foreach (string caption in new[] { "limit-a", "limit-b", "limit-c" })
            {
                int nodeId = PollerRows.Node(caption);
                status.RecordScalarStatus(Pollers.Assign(poller, nodeId), T0, 1, null, 1, "1", false);
                // limit-b is left out of limitation 5, so only a and c may be listed.
                if (caption != "limit-b")
                    Db.Scalar("INSERT INTO Limitations (LimitationID, NodeID) VALUES (5, @n)", "@n", nodeId);
            }

            DataTable top = dal.GetCustomPollerTopXXResourceData(10, CustomPollerType.RATE, poller.CustomPollerID, "desc", new List<int> { 5 });

            // The captions are sorted first, so only which nodes are listed is checked, not their
            // order.
            Assert.Equal(new[] { "limit-a", "limit-c" }, Column(top, "NodeCaption").Select(Convert.ToString).OrderBy(c => c));
        }

        [Fact]
        public void StatusSummaryListsEveryAssignmentByCaptionWithItsCurrentValue()
        {
            CustomPoller states = Pollers.Create("summary-s", CustomPollerType.STATUS, prefix: "I");
            CustomPoller rates = Pollers.Create("summary-r", CustomPollerType.COUNTER, timeUnit: 2);
            int nodeB = PollerRows.Node("summary-b"), nodeA = PollerRows.Node("summary-a");
            // summary-b is created and recorded before summary-a, so the sorted order in the
            // assert shows that the summary orders by caption.
            status.RecordScalarStatus(Pollers.Assign(states, nodeB, Pollers.Interface(nodeB, 1)), T0, null, null, 2, "down", false);
            status.RecordScalarStatus(Pollers.Assign(states, nodeA, Pollers.Interface(nodeA, 1)), T0, null, null, 1, "up", false);
            // A second interface assignment with nothing recorded still appears, with DBNull as
            // its status.
            Pollers.Assign(states, nodeA, Pollers.Interface(nodeA, 2));
            // A counter rate of 0.5 with time unit 2 shows as 0.5 × 60 = 30.
            status.RecordScalarStatus(Pollers.Assign(rates, nodeA), T0, 0.5f, 100, null, "100", false);

            DataTable summary = dal.GetCustomPollerStatusSummaryResourceData(states.CustomPollerID, NoLimits);
            DataTable rate = dal.GetCustomPollerStatusSummaryResourceData(rates.CustomPollerID, NoLimits);

            Assert.Equal(new[] { "summary-a Port 1", "summary-a Port 2", "summary-b Port 1" }, summary.Rows.Cast<DataRow>().Select(r => r["NodeCaption"] + " " + r["InterfaceCaption"]));
            Assert.Equal(new object[] { "up", DBNull.Value, "down" }, Column(summary, "CurrentStatus"));
            Assert.Equal(30, Numbers(rate, "CurrentStatus").Single());
        }

        [Fact]
        public void NodeAndInterfaceStatusDataShowEachPollersCurrentValue()
        {
            int nodeId = PollerRows.Node("status-data-node");
            int ifId = Pollers.Interface(nodeId, 1);
            CustomPoller counter = Pollers.Create("c", CustomPollerType.COUNTER, timeUnit: 2, prefix: "I");
            CustomPoller text = Pollers.Create("s", CustomPollerType.STATUS, prefix: "I");
            CustomPoller raw = Pollers.Create("f", CustomPollerType.FLAGS);
            CustomPoller table = Pollers.Create("t", CustomPollerType.STATUS, "GetSubTree");
            // Assigns the counter and status pollers twice: on the node itself (interface id 0)
            // and on its interface.
            foreach (int at in new[] { 0, ifId })
            {
                status.RecordScalarStatus(Pollers.Assign(counter, nodeId, at), T0, 2, 50, null, "50", false);
                status.RecordScalarStatus(Pollers.Assign(text, nodeId, at), T0, null, null, 1, "up", false);
            }
            // A flags poller with no status text shows its raw value, 7, as the current value.
            status.RecordScalarStatus(Pollers.Assign(raw, nodeId), T0, null, null, 7, null, false);
            // Three table rows; in the node view a table poller shows its row count, "3 rows".
            Rows(Pollers.Assign(table, nodeId), T0, false, "1", 1, "2", 2, "3", 3);

            var node = dal.GetNodeCustomPollerStatusResourceData(nodeId, NoLimits).Rows.Cast<DataRow>().ToDictionary(r => r["PollerName"], r => (string)r["CurrentValue"]);
            DataTable onInterface = dal.GetInterfaceCustomPollerStatusResourceData(ifId, NoLimits);

            // ToDictionary throws on a repeated poller name, so each of the four pollers is listed
            // exactly once and the interface-level assignments are not included.
            Assert.Equal(4, node.Count);
            // The counter shows its rate 2 × 60 = 120, not the raw value 50.
            Assert.Equal(120, double.Parse(node[counter.UniqueName]));
            Assert.Equal("up", node[text.UniqueName]);
            Assert.Equal(7, double.Parse(node[raw.UniqueName]));
            Assert.Equal("3 rows", node[table.UniqueName]);
            // Only the two pollers assigned on the interface are listed, counter first.
            Assert.Equal(new object[] { counter.UniqueName, text.UniqueName }, Column(onInterface, "PollerName"));
            Assert.Equal(120, double.Parse((string)onInterface.Rows[0]["CurrentValue"]));
            Assert.Equal("up", onInterface.Rows[1]["CurrentValue"]);
        }

        [Fact]
        public void TabularDataGivesOneGridRowPerTableRowInLogicalLabelOrder()
        {
            int nodeId = PollerRows.Node("tabular-node");
            // Both pollers use GENERIC labels, so each label is the label detail followed by the
            // row id.
            CustomPoller label = Pollers.Create("descr", CustomPollerType.STATUS, "GetSubTree", label: CustomPollerLabelType.GENERIC, labelDetail: "Port ");
            CustomPoller value = Pollers.Create("octets", CustomPollerType.STATUS, "GetSubTree", label: CustomPollerLabelType.GENERIC, labelDetail: "Slot ");
            // The label poller has rows 10, 2 and 1, but the value poller has only 2 and 10, so
            // row 1 gets DBNull in the value column.
            Rows(Pollers.Assign(label, nodeId), T0, false, "10", 10, "2", 2, "1", 1);
            Rows(Pollers.Assign(value, nodeId), T0, false, "2", 20, "10", 100);
            var pollers = new CustomPollers();
            pollers.Add(value.CustomPollerID, value);
            pollers.Add(label.CustomPollerID, label);

            // Rows are sorted by label in numeric order (1, 2, 10), not as text, which would give
            // 1, 10, 2.
            DataTable grid = dal.GetTabularCustomPollerData(pollers, label.CustomPollerID, nodeId, NoLimits);
            // This id matches no poller in the set, so the labels come from the value poller, the
            // first one added, giving "Slot ...".
            DataTable fallback = dal.GetTabularCustomPollerData(pollers, Guid.NewGuid(), nodeId, NoLimits);

            Assert.Equal(new object[] { "1", "2", "10" }, Column(grid, "RowID"));
            Assert.Equal(new object[] { "Port 1", "Port 2", "Port 10" }, Column(grid, label.UniqueName + " - Label"));
            Assert.Equal(new object[] { DBNull.Value, "v20", "v100" }, Column(grid, value.UniqueName));
            Assert.Equal(new object[] { "Slot 1", "Slot 2", "Slot 10" }, Column(fallback, value.UniqueName + " - Label"));
            // A node without table data gives null rather than an empty grid.
            Assert.Null(dal.GetTabularCustomPollerData(pollers, label.CustomPollerID, PollerRows.Node("no-tabular-node"), NoLimits));
        }

        [Fact]
        public void RowIdsComeFromTheStatusRowsOfTheInterfaceNodeOrAll()
        {
            CustomPoller poller = Pollers.Create("rows", CustomPollerType.STATUS, "GetSubTree", "I");
            int node1 = PollerRows.Node("rows-1"), node2 = PollerRows.Node("rows-2");
            int if1 = Pollers.Interface(node1, 1);
            Rows(Pollers.Assign(poller, node1, if1), T0, false, "1", 1, "2", 2);
            Rows(Pollers.Assign(poller, node2, Pollers.Interface(node2, 1)), T0, false, "2", 2, "3", 3);

            // Node 1 has rows 1 and 2, node 2 has rows 2 and 3, and the summary is their union
            // with row 2 listed once.
            Assert.Equal(new[] { "1", "2" }, dal.GetInterfaceCustomPollerRowsData(poller.CustomPollerID, if1).OrderBy(r => r));
            Assert.Equal(new[] { "2", "3" }, dal.GetNodeCustomPollerRowsData(poller.CustomPollerID, node2).OrderBy(r => r));
            Assert.Equal(new[] { "1", "2", "3" }, dal.GetSummaryCustomPollerRowsData(poller.CustomPollerID).OrderBy(r => r));
        }

        [Theory]
        [InlineData(CustomPollerLabelType.INTERFACE, "3", "eth3")]
        [InlineData(CustomPollerLabelType.INTERFACE, "x", "x")]
        [InlineData(CustomPollerLabelType.SAMETABLE, "3", "polled 3")]
        [InlineData(CustomPollerLabelType.GENERIC, "3", "Port 3")]
        [InlineData(CustomPollerLabelType.NONE, "3", "3")]
        public void RowTextFollowsTheLabelType(CustomPollerLabelType type, string rowId, string expected)
        {
            // INTERFACE maps a row id to the name of the interface with that index and falls back
            // to the row id when none matches. SAMETABLE uses the recorded label, GENERIC prefixes
            // the label detail, and NONE gives the bare row id.
            int nodeId = PollerRows.Node("label-node");
            Pollers.Interface(nodeId, 3);
            CustomPoller poller = Pollers.Create("labels", CustomPollerType.STATUS, "GetSubTree", label: type, labelDetail: "Port ");
            var assignment = new CustomPollerAssignment { CustomPollerAssignmentID = Pollers.Assign(poller, nodeId), CustomPollerID = poller.CustomPollerID, NodeID = nodeId };
            // Records a label for row 3; only the SAMETABLE case reads it.
            NPMBusinessLayerPlugin.Container.Resolve<ICustomPollerLabelDAL>().RecordLabels(new List<CustomPollerLabel> { new CustomPollerLabel { CustomPollerAssignmentID = assignment.CustomPollerAssignmentID, RowID = "3", Label = "polled 3" } });

            Assert.Equal(expected, dal.GetLabelAndRowIDString(assignment, rowId));
            // A null assignment gives an empty string rather than an exception.
            Assert.Equal(string.Empty, dal.GetLabelAndRowIDString(null, rowId));
        }
    }

    /// <summary>
    /// Interfaces, pollers with unique names, and assignments for the view data, parser and formula tests.
    /// </summary>
    internal static class Pollers
    {
        public static int Interface(int nodeId, int index)
        {
            // The "eth" name and "Port" caption built from the index are the values the summary
            // and label tests expect back.
            return NPMBusinessLayerPlugin.Container.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = nodeId, InterfaceIndex = index, InterfaceName = "eth" + index, Caption = "Port " + index });
        }

        public static CustomPoller Create(string name, CustomPollerType type, string getType = "Get", string prefix = "N", int timeUnit = 1,
            CustomPollerLabelType label = CustomPollerLabelType.NONE, string labelDetail = "", string formula = "", CustomPollerEnums enums = null)
        {
            // An 8-character Guid suffix keeps names unique in the shared database, even when
            // theory cases reuse a name such as "labels".
            CustomPoller poller = PollerRows.Poller(name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), type, prefix, getType);
            poller.TimeUnitID = timeUnit;
            poller.LabelType = label;
            poller.LabelDetail = labelDetail;
            poller.Formula = formula;
            poller.PollerEnums = enums;
            // The poller is saved only after every field is set. Tests then read its
            // CustomPollerID and UniqueName from the returned object.
            NPMBusinessLayerPlugin.Container.Resolve<ICustomPollerDAL>().CreateNewCustomPoller(poller);
            return poller;
        }

        public static Guid Assign(CustomPoller poller, int nodeId, int interfaceId = 0)
        {
            // The assignment id is made here rather than by the DAL, so it can be returned and
            // used for recording status. An interface id of 0 gives a node-level assignment.
            Guid id = Guid.NewGuid();
            NPMBusinessLayerPlugin.Container.Resolve<ICustomPollerAssignmentDAL>().CreateNewAssignment(new CustomPollerAssignment
            {
                CustomPollerAssignmentID = id, AssignmentName = poller.UniqueName, CustomPollerID = poller.CustomPollerID, NodeID = nodeId, InterfaceID = interfaceId
            });
            return id;
        }
    }
}
