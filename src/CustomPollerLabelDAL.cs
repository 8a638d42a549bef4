/*
 * Reads, deletes and replaces the per-row labels stored for a custom poller assignment in the
 * CustomPollerLabels table, running every statement through the injected ISqlHelper. Replacing
 * labels is a two-step operation: the assignment's existing rows are deleted, then the new set is
 * written in one bulk copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Unity;

using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    public class CustomPollerLabelDAL : ICustomPollerLabelDAL
    {
        /// <summary>
        /// Set by the Unity container through the [Dependency] property; every method dereferences
        /// it, so the class only works once it has been injected.
        /// </summary>
        private ISqlHelper sqlHelper;

        [Dependency]
        public ISqlHelper SqlHelper
        {
	        get { return sqlHelper; }
	        set { sqlHelper = value; }
        }

        public string GetLabel(Guid customPollerAssignmentID, string rowId)
        {
            // NOLOCK lets the read proceed without waiting on writers, so it can see rows from a
            // RecordLabels call that is still in progress.
            string sql =
                "SELECT Label FROM CustomPollerLabels WITH(NOLOCK) WHERE CustomPollerAssignmentID = @CustomPollerAssignmentID AND RowID = @RowID";

            using (var cmd = this.SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("CustomPollerAssignmentID", customPollerAssignmentID);
                cmd.Parameters.AddWithValue("RowID", rowId);
                // The scalar result is cast straight to string, so the label comes from the first
                // column of the first matching row.
                return (string)this.SqlHelper.ExecuteScalar(cmd);
            }
        }

        public void DeleteLabels(Guid customPollerAssignmentID)
        {
            string sql = "DELETE FROM CustomPollerLabels WHERE CustomPollerAssignmentID=@assignmentID";
            using (var cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("assignmentID", customPollerAssignmentID);
                this.SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// All labels in the list are treated as one assignment: only labels[0]'s assignment ID
        /// decides which existing rows are deleted.
        /// </summary>
        public void RecordLabels(List<CustomPollerLabel> labels)
        {
            // An empty list returns before the delete, so existing labels for the assignment stay
            // in place.
            if (labels.Count == 0)
                return;
            string sql = "DELETE FROM CustomPollerLabels WHERE CustomPollerAssignmentID=@assignment";

            using (var cmd = this.SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("assignment", labels[0].CustomPollerAssignmentID);
                this.SqlHelper.ExecuteNonQuery(cmd);
            }

            // The table name doubles as the bulk-copy destination, and the column names must match
            // the database columns.
            var dataTable = new DataTable("CustomPollerLabels");
            var assignmentColumn = new DataColumn("CustomPollerAssignmentID", typeof(Guid));
            var rowIdColumn = new DataColumn("RowID", typeof(string));
            var labelColumn = new DataColumn("Label", typeof(string));
            dataTable.Columns.AddRange(new[] { assignmentColumn, rowIdColumn, labelColumn });
            foreach (var label in labels)
            {
                var row = dataTable.NewRow();
                row[assignmentColumn] = label.CustomPollerAssignmentID;
                row[rowIdColumn] = label.RowID;
                row[labelColumn] = label.Label;
                dataTable.Rows.Add(row);
            }

            this.SqlHelper.ExecuteBulkCopy(dataTable.TableName, dataTable);
        }
    }
}
