/*
 * Tests for the custom poller status, statistics and label DALs against a real database through
 * the shared PluginFixture. Each test makes its own poller, node and assignment through PollerRows
 * with fresh names or GUIDs so rows from other tests do not interfere. It then drives the DAL
 * resolved from the host and checks the stored result, often with direct queries through Db. The
 * cases cover scalar insert then update, replacement of table rows, rollback when a bulk copy
 * fails, the server clock, reads by node or by interface, and label replacement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Plugin" collection the same PluginFixture and does not run
    /// them in parallel with each other.
    /// </summary>
    [Collection("Plugin")]
    public class StatusTests
    {
        private readonly PluginFixture host;
        private readonly ICustomPollerStatusDAL dal;

        public StatusTests(PluginFixture host)
        {
            this.host = host;
            dal = host.Resolve<ICustomPollerStatusDAL>();
        }

        /// <summary>
        /// Copies the rows it is given in the caller's transaction, then fails.
        /// </summary>
        private sealed class FailingBulkCopy : SqlHelperStub, ISqlHelper
        {
            /// <summary>
            /// Because this class re-declares ISqlHelper, calls made through the interface reach
            /// this hiding method rather than the base one. It copies the rows first, so the test
            /// shows whether the throw rolls them back.
            /// </summary>
            public new void ExecuteBulkCopy(string tableName, DataTable table, SqlConnection connection, SqlTransaction transaction)
            {
                base.ExecuteBulkCopy(tableName, table, connection, transaction);
                throw new InvalidOperationException("bulk copy failed");
            }
        }

        private Guid Poller()
        {
            return PollerRows.New(host, "status-" + Guid.NewGuid().ToString("N"));
        }

        private Guid Assignment()
        {
            return PollerRows.Assign(host, Poller(), PollerRows.Node("status-node")).CustomPollerAssignmentID;
        }

        private static int Count(string table, Guid assignment)
        {
            // COUNT(*) comes back as object, so Convert turns it into an int.
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM " + table + " WHERE CustomPollerAssignmentID=@id", "@id", assignment));
        }

        private static List<CustomPollerStatistic> Rows(Guid assignment, params string[] rowIds)
        {
            // Row i gets time 12:00:i, AvgRate 1+i, RawStatus 10+i, Total 100+i and Status
            // row+"!". For Rows(a, "7", "8"), row "8" has i=1: AvgRate 2, RawStatus 11, Total 101,
            // Status "8!".
            return rowIds.Select((row, i) => new CustomPollerStatistic(new DateTime(2024, 1, 1, 12, 0, i), 1f + i, 10f + i, row + "!")
            {
                CustomPollerAssignmentID = assignment, RowID = row, Total = 100f + i
            }).ToList();
        }

        [Fact]
        public void ScalarStatusIsInsertedThenUpdatedWithHistoryOnlyWhenAsked()
        {
            Guid assignment = Assignment();
            var first = new DateTime(2024, 1, 1, 10, 0, 0);

            // The first call inserts with history; the second hits the same assignment with a null
            // rate and no history, so it must update in place.
            dal.RecordScalarStatus(assignment, first, 1.5f, 100f, 7f, "up", true);
            dal.RecordScalarStatus(assignment, first.AddMinutes(5), null, 200f, 8f, "down", false);

            CustomPollerStatistic last = dal.GetLastStatus(assignment, null);
            // A null rate reads back as AvgRate 0, while the next assertion shows the Rate column
            // itself holds DBNull.
            Assert.Equal(new object[] { first.AddMinutes(5), 0f, 200f, 8f, "down" }, new object[] { last.DateTime, last.AvgRate, last.Total, last.RawStatus, last.Status });
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT Rate FROM CustomPollerStatus WHERE CustomPollerAssignmentID=@id", "@id", assignment));
            // One status row means the second call updated rather than inserted, and one detail
            // row means only the first call wrote history.
            Assert.Equal(1, Count("CustomPollerStatus", assignment));
            Assert.Equal(1, Count("CustomPollerStatistics_Detail", assignment));
            // An unknown assignment yields null rather than an exception.
            Assert.Null(dal.GetLastStatus(Guid.NewGuid(), null));
        }

        [Fact]
        public void TableStatusReplacesTheRowsAndKeepsHistoryWhenAsked()
        {
            Guid assignment = Assignment();

            // The second call replaces all three earlier rows, and only its two rows go to
            // history, hence two rows in each table.
            dal.RecordTableStatus(assignment, Rows(assignment, "1", "2", "3"), false);
            dal.RecordTableStatus(assignment, Rows(assignment, "7", "8"), true);

            Assert.Equal(2, Count("CustomPollerStatus", assignment));
            Assert.Equal(2, Count("CustomPollerStatistics_Detail", assignment));
            CustomPollerStatistic row = dal.GetLastStatus(assignment, "8");
            Assert.Equal(new object[] { "8", 2f, 101f, 11f, "8!" }, new object[] { row.RowID, row.AvgRate, row.Total, row.RawStatus, row.Status });
            Assert.Null(dal.GetLastStatus(assignment, "1"));
        }

        [Fact]
        public void TableStatusFailingBeforeCommitLeavesTheOldRows()
        {
            Guid assignment = Assignment();
            dal.RecordTableStatus(assignment, Rows(assignment, "1", "2"), false);
            // Built by hand with the host's database functions, so only the bulk copy differs from
            // the resolved DAL.
            var failing = new CustomPollerStatusDAL { SqlHelper = new FailingBulkCopy(), DatabaseFunctions = host.Resolve<IDatabaseFunctions>() };

            // Row "5" is copied and then the helper throws, so the whole replacement must roll
            // back, leaving rows 1 and 2 and no row 5.
            Assert.Throws<InvalidOperationException>(() => failing.RecordTableStatus(assignment, Rows(assignment, "5"), false));

            Assert.Equal(new[] { "1", "2" }, Db.Table("SELECT RowID FROM CustomPollerStatus WHERE CustomPollerAssignmentID=@id ORDER BY RowID", "@id", assignment)
                .Rows.Cast<DataRow>().Select(r => (string)r[0]));
        }

        [Fact]
        public void SqlTimeIsTheServersLocalClock()
        {
            // Compared with the test machine's local clock, so this expects the server to share
            // its time and time zone within a minute.
            Assert.InRange(dal.GetSQLTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void StatusAndStatisticsAreReadForTheNodeOrForTheInterface()
        {
            var statistics = host.Resolve<ICustomPollerStatisticsDAL>();
            Guid poller = Poller();
            int node = PollerRows.Node("statistics-node");
            int iface = PollerRows.Interface(host, node);
            // A second interface on the same node that never gets an assignment, for the negative
            // IsAssigned check.
            int bare = PollerRows.Interface(host, node, 2);
            Guid onNode = PollerRows.Assign(host, poller, node).CustomPollerAssignmentID;
            Guid onInterface = PollerRows.Assign(host, poller, node, iface).CustomPollerAssignmentID;
            var start = new DateTime(2024, 2, 1);
            // Three records one minute apart with history: i = 0..2 gives Status n0..n2, rate i
            // and Total 10*i.
            for (int i = 0; i < 3; i++)
                dal.RecordScalarStatus(onNode, start.AddMinutes(i), i, 10 * i, i, "n" + i, true);
            dal.RecordTableStatus(onInterface, Rows(onInterface, "4"), true);

            // Current status keeps only the latest scalar, n2; node reads pass 0 for the
            // interface, and interface reads pass 0 for the node.
            Assert.Equal(new[] { "n2" }, dal.GetCustomPollerStatus(poller, node, 0).Select(s => s.Status));
            Assert.Equal(new[] { "4" }, dal.GetCustomPollerStatus(poller, 0, iface).Select(s => s.RowID));
            Assert.True(statistics.IsAssigned(poller, node, 0));
            Assert.True(statistics.IsAssigned(poller, 0, iface));
            Assert.False(statistics.IsAssigned(poller, 0, bare));
            Assert.False(statistics.IsAssigned(Poller(), node, 0));
            // A count of 2 returns the two newest records, newest first.
            Assert.Equal(new[] { "n2", "n1" }, statistics.GetCustomPollerStatistics(poller, node, 0, 2).Select(s => s.Status));
            Assert.Equal(new[] { "4" }, statistics.GetCustomPollerStatistics(poller, 0, iface, 5).Select(s => s.RowID));
            // History spans both assignments of the poller; it is sorted by Status because the
            // read order is not asserted, and "4!" sorts before "n".
            CustomPollerStatistic[] history = statistics.GetCustomPollerHistoryStatistics(poller).OrderBy(s => s.Status).ToArray();
            Assert.Equal(new[] { "4!", "n0", "n1", "n2" }, history.Select(s => s.Status));
            // history[3] is the n2 record: MaxRate 2, Total 20, RawStatus 2 and Archive 0.
            Assert.Equal(new object[] { onNode, 2f, 20f, 2f, (byte)0 }, new object[] { history[3].CustomPollerAssignmentID, history[3].MaxRate, history[3].Total, history[3].RawStatus, history[3].Archive });
        }

        [Fact]
        public void LabelsAreReplacedReadAndDeleted()
        {
            var labels = host.Resolve<ICustomPollerLabelDAL>();
            // Labels are keyed by a bare GUID here, with no poller or assignment rows created.
            Guid assignment = Guid.NewGuid();
            Func<string, string, CustomPollerLabel> label = (row, text) => new CustomPollerLabel { CustomPollerAssignmentID = assignment, RowID = row, Label = text };

            labels.RecordLabels(new List<CustomPollerLabel> { label("1", "eth0"), label("2", "eth1") });
            // Recording replaces the assignment's labels, which drops "1" and renames "2"; the
            // empty list that follows leaves "wan" in place, as the asserts show.
            labels.RecordLabels(new List<CustomPollerLabel> { label("2", "wan") });
            labels.RecordLabels(new List<CustomPollerLabel>());

            Assert.Null(labels.GetLabel(assignment, "1"));
            Assert.Equal("wan", labels.GetLabel(assignment, "2"));
            labels.DeleteLabels(assignment);
            Assert.Null(labels.GetLabel(assignment, "2"));
        }
    }
}
