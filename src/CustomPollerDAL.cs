/*
 * Reads and writes custom pollers, which are rows of the CustomPollers table with an OID, a MIB
 * and an SNMP get type, together with their assignments to nodes and interfaces. It also turns
 * their polled status and statistics into DataTables and DataSets for lists, status resources, a
 * tabular viewer and charts. Rows are turned into CustomPoller objects by one shared mapper, which
 * also pulls time units and enum values through other injected DALs. Paired map and remap helpers
 * convert poller-type codes and label-type strings in both directions. Many public methods only
 * build an SQL fragment for an interface, a node or the whole summary and pass it to one private
 * query builder. Resource and tabular queries run through Limitation.LimitSQL with the caller's
 * limitation IDs; chart queries take a raw limitation string instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Unity;
using ValteMex.Logging;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.Strings;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Holds no state besides the injected collaborators, and each query method builds and runs its
    /// own command, so no method depends on another having been called first.
    /// </summary>
    internal class CustomPollerDAL : ICustomPollerDAL
    {
        private Log log = new Log();

        #region Properties
        /// <summary>
        /// Unity fills these properties by property injection when the class is resolved from the
        /// container. An instance created with new keeps them null until they are set, and most
        /// methods below dereference at least one of them.
        /// </summary>
        [Dependency()]
        public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        [Dependency()]
        public ISqlHelper SqlHelper { get; set; }

        [Dependency()]
        public IDatabaseFunctions DatabaseFunctions { get; set; }

        [Dependency()]
        public IInterfaceDAL InterfaceDAL { get; set; }

        [Dependency()]
        public ICustomPollerEnumDAL CustomPollerEnumDAL { get; set; }

        [Dependency()]
        public ILimitation Limitation { get; set; }

        [Dependency()]
        public ICustomPollerLabelDAL CustomPollerLabelDAL { get; set; }

        [Dependency()]
        public ITimeUnitDAL TimeUnitDAL { get; set; }
        #endregion

        
        #region ICustomPollerDAL Members
        public CustomPollers GetCustomPollers()
        {
            // WITH(NOLOCK) reads without taking shared locks, so the list can include changes that
            // are not yet committed.
            const string sql = "SELECT * FROM CustomPollers WITH(NOLOCK) ORDER BY UniqueName";
            // Each row is mapped by CreateCustomPoller, so every poller returned also costs the
            // time-unit and enum lookups made there.
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql);
            
        }

        /// <summary>
        /// sortDirection must not be null, because Equals is called on it. Only the words asc or
        /// desc, in any case, reach the ORDER BY text; any other value falls back to asc, so the
        /// caller's string itself never enters the SQL.
        /// </summary>
        public CustomPollers GetAllCustomPollersSorted(string sortDirection, string netObjectTypePrefix)
        {
            string direction;
            if (sortDirection.Equals("asc", StringComparison.InvariantCultureIgnoreCase)) // use Invariant comparison since our settings of Turkish language is creating problems (aspnet_Forum/547)
                direction = "asc";
            else if (sortDirection.Equals("desc", StringComparison.InvariantCultureIgnoreCase))
                direction = "desc";
            else
                direction = "asc";
            // The direction binds only to UniqueName, so GroupName always sorts ascending: desc
            // gives groups A to Z with the names inside each group running Z to A.
            string sql = string.Format(@"SELECT * FROM CustomPollers WITH(NOLOCK) WHERE NetObjectPrefix = @NetObjectPrefix ORDER BY GroupName,UniqueName {0}", direction);
            // A null prefix becomes the empty string, which matches only pollers whose
            // NetObjectPrefix is exactly empty; NULL prefixes never satisfy the equality.
            var parms = new[]
                            {
                                 new SqlParameter("@NetObjectPrefix", netObjectTypePrefix ?? string.Empty),
                            };
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql, parms);
        }

        /// <summary>
        /// Returns the seconds in the poller's display time unit, used as a factor for stored
        /// rates. The CASE picks DefaultDisplayTimeUnitID when it is neither NULL nor 0, otherwise
        /// TimeUnitID; for example, DefaultDisplayTimeUnitID NULL with TimeUnitID 3 joins TimeUnits
        /// row 3. SUM without GROUP BY always yields one row, and when the poller or its time unit
        /// is missing that sum is NULL, so ISNULL turns it into 1.
        /// </summary>
        public double GetTimeMultiplier(Guid customPollerID)
        {
            string sql = @"select top 1 isnull( sum(TU.Seconds),1) as Seconds from dbo.CustomPollers as CP WITH(NOLOCK) inner join  dbo.TimeUnits as TU on (TU.ID = 
case isnull(CP.DefaultDisplayTimeUnitID,0) when 0 then CP.TimeUnitID  else CP.DefaultDisplayTimeUnitID end
)
where CP.CustomPollerID = @CustomPollerID";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;
                using (IDataReader reader = SqlHelper.ExecuteReader(command))
                {
                    // The loop returns on the first row, so it runs at most once.
                    while (reader.Read())
                    {
                        return Convert.ToDouble(reader["Seconds"]);
                    }
                }
            }
            // Gives the same neutral factor as the SQL's ISNULL when the reader yields no row at
            // all.
            return 1;
        }

        /// <summary>
        /// The int is formatted as plain digits into the WHERE text. GetSubTree pollers are not
        /// excluded here, because only an empty condition adds that exclusion.
        /// </summary>
        public CustomPollers GetInterfaceCustomPollers(int interfaceId)
        {
            return GetCustomPollerList(string.Format(" CustomPollerAssignment.InterfaceID={0}", interfaceId.ToString()));
        }

        /// <summary>
        /// InterfaceID=0 keeps only assignments made to the node itself and leaves out pollers that
        /// are assigned only to the node's interfaces.
        /// </summary>
        public CustomPollers GetNodeCustomPollers(int nodeId)
        {
            return GetCustomPollerList(string.Format(" CustomPollerAssignment.NodeID={0} AND CustomPollerAssignment.InterfaceID=0 ", nodeId.ToString()));
        }
        
        /// <summary>
        /// Without an InterfaceID test, the result covers pollers assigned to the node and to any
        /// of its interfaces; DISTINCT collapses a poller assigned to both into one entry.
        /// </summary>
        public CustomPollers GetNodeInterfaceCustomPollers(int nodeId)
        {
            return GetCustomPollerList(string.Format(" CustomPollerAssignment.NodeID={0}", nodeId));
        }

        /// <summary>
        /// An empty condition makes GetCustomPollerList substitute the GetSubTree exclusion, so the
        /// summary lists every assigned non-tabular poller across all objects.
        /// </summary>
        public CustomPollers GetSummaryCustomPollers()
        {
            return GetCustomPollerList(string.Empty);
        }

        /// <summary>
        /// With InterfaceId 0, the query adds the NodeID test and returns node-level assignments;
        /// for example, NodeId 7 and InterfaceId 0 become CPA.NodeID = 7 and CPA.InterfaceID = 0.
        /// With any other InterfaceId, NodeId is ignored. GetSubTree pollers are left out, and
        /// there is no DISTINCT, so a poller assigned twice to the same object would come back
        /// twice.
        /// </summary>
        public CustomPollers GetCurrentCustomPollersAssigned(int NodeId, int InterfaceId)
        {
            string sql = String.Format(@"select CP.* from dbo.CustomPollers as CP inner join dbo.CustomPollerAssignment as CPA on 
									(CP.CustomPollerID = CPA.CustomPollerID)
									where{0} CPA.InterfaceID = @InterfaceID and CP.SNMPGetType <> 'GetSubTree'
									order by CP.UniqueName", InterfaceId == 0 ? " CPA.NodeID = @NodeID and" : string.Empty);
            var parameters = new List<SqlParameter>();
            // @NodeID is added under exactly the same test as the optional clause in the format
            // string, so the two must change together or the command has an unbound parameter.
            if (InterfaceId == 0) parameters.Add(new SqlParameter("@NodeID", NodeId));
            parameters.Add(new SqlParameter("@InterfaceID", InterfaceId));
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql, parameters.ToArray());
        }

        #region Private Methods
        /// <summary>
        /// Shared by the four plain list methods. The caller's fragment becomes the whole WHERE
        /// clause, and an empty fragment is replaced by the GetSubTree exclusion so the WHERE is
        /// never left empty.
        /// </summary>
        private CustomPollers GetCustomPollerList(string whereCondition)
        {
            string sql = string.Format(@"SELECT DISTINCT CustomPollers.* FROM CustomPollers 
							INNER JOIN CustomPollerAssignment 
							ON  CustomPollers.CustomPollerID = CustomPollerAssignment.CustomPollerID 
							WHERE {0} ORDER BY UniqueName", string.IsNullOrEmpty(whereCondition)?" SNMPGetType <> 'GetSubTree'" : whereCondition);
            // DISTINCT over CustomPollers.* removes the repeated rows that the assignment join
            // produces when a poller is assigned to several objects.
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql);
        }

        /// <summary>
        /// Fragments for the counter list start with AND because GetCounterCustomPollers already
        /// puts PollerType = 'C' first in the WHERE clause.
        /// </summary>
        public CustomPollers GetInterfaceCounterCustomPollers(int interfaceId)
        {
            return GetCounterCustomPollers(string.Format("AND CustomPollerAssignment.InterfaceID={0}", interfaceId));
        }

        /// <summary>
        /// Same node-only rule as GetNodeCustomPollers: InterfaceID=0 restricts the result to
        /// assignments on the node itself.
        /// </summary>
        public CustomPollers GetNodeCounterCustomPollers(int nodeId)
        {
            return GetCounterCustomPollers(string.Format("AND CustomPollerAssignment.NodeID={0} AND CustomPollerAssignment.InterfaceID=0 ", nodeId));
        }
        
        /// <summary>
        /// No InterfaceID test, so counter pollers on the node and on its interfaces are all
        /// included.
        /// </summary>
        public CustomPollers GetNodeInterfaceCounterCustomPollers(int nodeId)
        {
            return GetCounterCustomPollers(string.Format("AND CustomPollerAssignment.NodeID={0}", nodeId));
        }

        /// <summary>
        /// With an empty condition there is no object filter; the builder adds the GetSubTree
        /// exclusion instead.
        /// </summary>
        public CustomPollers GetSummaryCounterCustomPollers()
        {
            return GetCounterCustomPollers(string.Empty);
        }

        /// <summary>
        /// Returns only pollers stored with code C, the code ReMapCustomPollerType writes for
        /// COUNTER. There is no DISTINCT, so a counter poller assigned to three objects comes back
        /// three times, once per assignment row.
        /// </summary>
        private CustomPollers GetCounterCustomPollers(string whereCondition)
        {
            string sql = string.Format(@"SELECT CustomPollers.* FROM CustomPollers 
							INNER JOIN CustomPollerAssignment 
							ON  CustomPollers.CustomPollerID = CustomPollerAssignment.CustomPollerID 
							WHERE PollerType = 'C' {0} ORDER BY UniqueName", string.IsNullOrEmpty(whereCondition) ? "AND SNMPGetType <> 'GetSubTree'" : whereCondition);
            // When the caller supplies a fragment, GetSubTree counters are not excluded; only the
            // empty-fragment case adds that test.
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql);
        }

        /// <summary>
        /// The tabular lists use the opposite SNMPGetType test from the other lists: only
        /// GetSubTree pollers qualify.
        /// </summary>
        public CustomPollers GetInterfaceTabularCustomPollers(int interfaceId)
        {
            return GetTabularCustomPollers("AND CustomPollerAssignment.InterfaceID=" + interfaceId.ToString());
        }

        /// <summary>
        /// There is no InterfaceID test, so subtree pollers assigned to the node or to any of its
        /// interfaces are included.
        /// </summary>
        public CustomPollers GetNodeTabularCustomPollers(int nodeId)
        {
            return GetTabularCustomPollers("AND CustomPollerAssignment.NodeID=" + nodeId.ToString());
        }

        public CustomPollers GetSummaryTabularCustomPollers()
        {
            return GetTabularCustomPollers(string.Empty);
        }

        /// <summary>
        /// The fragment is appended after the GetSubTree test, so an empty string adds no object
        /// filter. As in the counter list, there is no DISTINCT.
        /// </summary>
        private CustomPollers GetTabularCustomPollers(string whereCondition)
        {
            string sql = string.Format(@"SELECT CustomPollers.* FROM CustomPollers 
							INNER JOIN CustomPollerAssignment 
							ON  CustomPollers.CustomPollerID = CustomPollerAssignment.CustomPollerID 
							WHERE SNMPGetType = 'GetSubTree' {0} ORDER BY UniqueName", whereCondition);
            return CustomPollers.FillCollection<CustomPollers>(CreateCustomPoller, sql);
        }

        // This is for the custompoller tabular viewer
        public DataTable GetTabularCustomPollerData(CustomPollers customPollers, Guid labelPollerID, int nodeId, List<int> limitationIDs)
        {
            // Builds the pivoted table for one node's subtree pollers. Returns null when the
            // status query yields no rows or when no assignment on the node can supply row labels;
            // otherwise returns the table built by GetCustomPollerTable.
            DataTable statusTable = new DataTable();

            // Builds an OR chain of GUID literals, so two pollers give CustomPollerID = 'id1' OR
            // CustomPollerID = 'id2'. The variable `or` is empty only before the first item.
            StringBuilder pollerIDs = new StringBuilder();
            string or = string.Empty;
            foreach (CustomPoller poller in customPollers)
            {
                // With an empty collection nothing is appended, and the filter below then drops
                // the parenthesised part, so every GetSubTree poller on the node is included.
                pollerIDs.Append(or + " CustomPollerID = '" + poller.CustomPollerID.ToString() + "' ");
                or = " OR ";
            }
            // The RIGHT OUTER JOIN keeps assignments that have no CustomPollerStatus rows; those
            // arrive with a NULL RowID and are skipped in GetCustomPollerTable. ORDER BY RowID,
            // ColumnNumber keeps all cells of one table row together, which the pivot depends on.
            string sql = @"SELECT C.ColumnNumber, C.UniqueName, A.RowID, A.Status
 FROM dbo.CustomPollerStatus A WITH(NOLOCK)
 RIGHT OUTER JOIN dbo.CustomPollerAssignment B WITH(NOLOCK) 
	 ON A.CustomPollerAssignmentId = B.CustomPollerAssignmentId
 INNER JOIN Nodes WITH(NOLOCK) 
	 ON B.NodeID = Nodes.NodeID
 INNER JOIN dbo.CustomPollers C WITH(NOLOCK) 
	 ON B.CustomPollerId = C.CustomPollerId
 WHERE {0} 
 ORDER BY A.RowID, C.ColumnNumber";

            // Filter based on the polled custompollers
            string pollerFilter = string.Format(@"C.CustomPollerID IN (SELECT CustomPollerId FROM CustomPollers WITH(NOLOCK) WHERE {0} SNMPGetType = 'GetSubTree') AND B.NodeID = {1}",
                !string.IsNullOrEmpty(pollerIDs.ToString()) ? "(" + pollerIDs.ToString() + ") AND " : string.Empty, nodeId.ToString());

            // The subquery re-checks SNMPGetType = 'GetSubTree', so a non-subtree poller passed in
            // customPollers contributes no rows. The node ID is an int and is rendered as digits.
            string finalSql = string.Format(sql, pollerFilter);

            // Limitation.LimitSQL receives the fully formatted text, and its output is what runs.
            using (SqlCommand cmd = SqlHelper.GetTextCommand(Limitation.LimitSQL(finalSql, limitationIDs)))
            {
                statusTable = SqlHelper.ExecuteDataTable(cmd);
            }

            // No rows means the node has no assignment of a matching subtree poller, so callers
            // must handle the null result.
            if (statusTable.Rows.Count == 0) return null;

            // Below logic fetches the custom poller - which is based on the data to show
            // it tries this way - 
            // 1. Assignment of label poller
            // 2. If label poller didnt sent any data, then use any other poller - with which, we translate the rows
            CustomPollerAssignment pollerAssignment = null;
            // The label poller's assignment takes priority. The loop has no break, so if the node
            // carried two assignments of that poller, the last one in list order would be used.
            CustomPollerAssignments pollerAssignments = this.CustomPollerAssignmentDAL.GetAssignmentsForNode(nodeId);
            foreach (CustomPollerAssignment cpa in pollerAssignments)
                if (cpa.CustomPollerID == labelPollerID)
                    pollerAssignment = cpa; // get the label poller assignment
            // if the labelpoller has not returned any data - then use any of the other poller - to return the row

            if (pollerAssignment == null)
            {
                // This fallback runs only when the node has no assignment of labelPollerID at all,
                // not when that assignment merely lacks status data. It walks customPollers in
                // their given order and takes the first one that has any assignment on this node.
                foreach (CustomPoller poller in customPollers)
                {
                    foreach (CustomPollerAssignment cpa in pollerAssignments)
                        if (cpa.CustomPollerID == poller.CustomPollerID)
                        {
                            // The inner break ends the scan of assignments, and the outer break
                            // below stops the search over pollers once a match is set.
                            pollerAssignment = cpa;
                            break;
                        }
                    if (pollerAssignment != null)
                        break;
                }
            }
            // A null result here means none of the node's assignments match either the label
            // poller or any requested poller.
            if (pollerAssignment != null)
                return GetCustomPollerTable(statusTable, pollerAssignment);
            else return null;
        }

        /// <summary>
        /// Pivots long status rows, one per RowID and column poller, into one DataRow per RowID
        /// with a string column per poller UniqueName, plus RowID and a label column. For example,
        /// (1, ifName, eth0), (1, ifSpeed, 100) and (2, ifName, eth1) give row 1 with eth0 and 100,
        /// and row 2 with eth1 and no ifSpeed value.
        /// </summary>
        private DataTable GetCustomPollerTable(DataTable table, CustomPollerAssignment customPollerAssignment)
        {
            // The poller behind the chosen assignment names the label column. Its label type also
            // decides how each RowID is rendered through GetLabelAndRowIDString.
            CustomPoller poller = GetCustomPoller(customPollerAssignment.CustomPollerID);
            DataTable returnTable = new DataTable();

            var dt = new DataTable();
            dt.Columns.Add(new DataColumn("RowID", typeof(string)));
            // The label column's name is the poller's UniqueName, a dash and a resource string.
            // The same expression is rebuilt at each later use, so all of them must stay identical
            // or the lookups fail.
            dt.Columns.Add(new DataColumn(string.Format("{0} - {1}", poller.UniqueName, Resources.NPMLIBCODE_VB0_4), typeof(string)));
            foreach (DataRow row in table.Rows)
            {
                // Columns come from every status row, including rows with a NULL RowID, so a
                // poller with no data still gets an empty column. Contains prevents a duplicate
                // column when a name repeats across RowIDs.
                string columnName = Convert.ToString(row["UniqueName"]);
                if (!dt.Columns.Contains(columnName))
                    dt.Columns.Add(new DataColumn(columnName, typeof(string)));
            }
            // Clone copies only the schema; rows are built in dt and copied over after sorting.
            returnTable = dt.Clone();
            string currentRowID = string.Empty;
            DataRow newRow = null;
            var tempRows = new List<DataRow>();
            foreach (DataRow row in table.Rows)
            {
                var rowID = Convert.ToString(row["RowID"]);
                // Rows from assignments without status data have a NULL RowID, which
                // Convert.ToString turns into an empty string, so they are dropped here.
                if (string.IsNullOrEmpty(rowID))
                    continue;
                var uniqueName = Convert.ToString(row["UniqueName"]);
                // A new output row starts whenever RowID changes, which relies on the query's
                // ORDER BY RowID. If cells for one RowID were not adjacent, that RowID would
                // produce several output rows.
                if (currentRowID != rowID || newRow == null)
                {
                    newRow = dt.NewRow();
                    dt.Rows.Add(newRow);
                    currentRowID = rowID;
                    newRow["RowID"] = rowID;
                    // The label is computed once per RowID. GetLabelAndRowIDString reads the
                    // poller again on each call, so a table with n rows makes n such lookups.
                    newRow[String.Format("{0} - {1}", poller.UniqueName, Resources.NPMLIBCODE_VB0_4)] = GetLabelAndRowIDString(customPollerAssignment, rowID);
                }

                // The status is written as text into the column named after the cell's poller; a
                // later cell with the same poller and RowID would overwrite the earlier value.
                newRow[uniqueName] = Convert.ToString(row["Status"]);
            }
            // The rows are copied into a plain list because DataRowCollection cannot be sorted in
            // place.
            foreach (DataRow row in dt.Rows)
                tempRows.Add(row);
            // StrCmpLogicalW compares the labels in Windows natural order, so digit runs compare
            // by value: Port 2 sorts before Port 10, unlike ordinal string order.
            tempRows.Sort((row1, row2) => UnsafeNativeMethods.StrCmpLogicalW(Convert.ToString(row1[String.Format("{0} - {1}", poller.UniqueName, Resources.NPMLIBCODE_VB0_4)]), Convert.ToString(row2[String.Format("{0} - {1}", poller.UniqueName, Resources.NPMLIBCODE_VB0_4)])));
            foreach (DataRow row in tempRows)
            {
                // ImportRow copies the values into returnTable, which has the same columns because
                // it was cloned from dt before any rows were added.
                returnTable.ImportRow(row);
            }
            // Named History, the same table name the chart methods use.
            returnTable.TableName = "History";

            return returnTable;
        }

        /// <summary>
        /// Uses the same ordering as GetAllCustomPollersSorted with asc, but over all prefixes and
        /// without mapping rows into CustomPoller objects, so no per-poller lookups happen.
        /// </summary>
        public List<Guid> GetSortedCustomPollerIDs()
        {
            var ids = new List<Guid>();
            const string sql = "SELECT CustomPollerID FROM CustomPollers WITH(NOLOCK) ORDER BY GroupName, UniqueName";
            using (var cmd = this.SqlHelper.GetTextCommand(sql))
            {
                using (var reader = this.SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        // The result contains IDs only, in group-then-name order.
                        ids.Add(DatabaseFunctions.GetGuid(reader, "CustomPollerID"));
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Looks up one poller by its ID with a parameterised query and maps the row through
        /// CreateCustomPoller.
        /// </summary>
        public CustomPoller GetCustomPoller(Guid customPollerID)
        {
            const string sql = "SELECT * FROM CustomPollers WHERE CustomPollerID=@CustomPollerId";
            var parms = new[]
                            {
                                 new SqlParameter("@CustomPollerId", customPollerID),                                
                            };
            return CustomPollers.GetCollectionItem<CustomPollers>(CreateCustomPoller, sql, parms);
        }
        
        /// <summary>
        /// Resolves the poller behind one assignment through the join. SELECT * returns the columns
        /// of both tables, and the mapper picks the CustomPollers fields by name.
        /// </summary>
        public CustomPoller GetCustomPollerByAssignmentId(Guid customPollerAssignmentId)
        {
            const string sql = @"SELECT * FROM CustomPollers WITH(NOLOCK) 
INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID
WHERE CustomPollerAssignmentID=@assignment";

            var parms = new[] {
                                 new SqlParameter("@assignment", customPollerAssignmentId),
                              };

            var result = CustomPollers.GetCollectionItem<CustomPollers>(CreateCustomPoller, sql, parms);
            if (result != null)
                return result;

            // When no row matches, this throws ArgumentOutOfRangeException naming the assignment
            // ID instead of returning null.
            throw new ArgumentOutOfRangeException("customPollerAssignmentId", string.Format("CustomPollerAssignment Id {0} does not exist", customPollerAssignmentId));
        }
        
        /// <param name="customPoller"></param>
        /// <returns>New ID of the created object</returns>
        public Guid CreateNewCustomPoller(CustomPoller customPoller)
        {
            // Inserts using the caller-supplied CustomPollerID, since no ID is generated here, and
            // stamps LastChange with the server's GETUTCDATE().
            const string sql =
                  @"INSERT INTO CustomPollers ([CustomPollerID], [UniqueName], [Description], [OID], [MIB], [SNMPGetType], [NetObjectPrefix], [GroupName], [PollerType], 
[CustomPollerParserID], [Format], [Enabled], [IncludeHistoricStatistics], [Unit], [TimeUnitID], [TimeUnitQuantity], [DefaultDisplayTimeUnitID], [LastChange], [Formula], [LabelType], [LabelDetail], [ColumnNumber], [PollInterval])
VALUES (@CustomPollerID, @UniqueName, @Description, @OID, @MIB, @SNMPGetType, @NetObjectPrefix, @GroupName, @PollerType, 
@CustomPollerParserID, @Format, @Enabled, @IncludeHistoricStatistics, @Unit, @TimeUnitID, @TimeUnitQuantity, @DefaultDisplayTimeUnitID, GETUTCDATE(), @Formula, @LabelType, @LabelDetail, @ColumnNumber, @PollInterval)";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.AddWithValue("CustomPollerID", customPoller.CustomPollerID);
                command.Parameters.AddWithValue("UniqueName", customPoller.UniqueName);
                command.Parameters.AddWithValue("Description", customPoller.Description);
                command.Parameters.AddWithValue("OID", customPoller.OID);
                command.Parameters.AddWithValue("MIB", customPoller.MIB);
                command.Parameters.AddWithValue("SNMPGetType", customPoller.SNMPGetType);
                command.Parameters.AddWithValue("NetObjectPrefix", customPoller.NetObjectPrefix);
                command.Parameters.AddWithValue("GroupName", customPoller.GroupName);
                // PollerType and LabelType pass through the remap helpers while the parameters are
                // built, so an enum value they do not know throws before the command runs.
                command.Parameters.AddWithValue("PollerType", ReMapCustomPollerType(customPoller.PollerType));
                command.Parameters.AddWithValue("CustomPollerParserID", customPoller.CustomPollerParserID);
                command.Parameters.AddWithValue("Format", customPoller.Format);
                command.Parameters.AddWithValue("Enabled", customPoller.Enabled);
                command.Parameters.AddWithValue("IncludeHistoricStatistics", customPoller.IncludeHistoricStatistics);
                command.Parameters.AddWithValue("Unit", customPoller.Unit);
                command.Parameters.AddWithValue("TimeUnitID", customPoller.TimeUnitID);
                command.Parameters.AddWithValue("TimeUnitQuantity", customPoller.TimeUnitQuantity);
                command.Parameters.AddWithValue("DefaultDisplayTimeUnitID", customPoller.DefaultDisplayTimeUnitID);
                command.Parameters.AddWithValue("Formula", customPoller.Formula);
                command.Parameters.AddWithValue("LabelType", ReMapLabelType(customPoller.LabelType));
                command.Parameters.AddWithValue("LabelDetail", customPoller.LabelDetail);
                command.Parameters.AddWithValue("ColumnNumber", customPoller.ColumnNumber);
                command.Parameters.AddWithValue("PollInterval", customPoller.PollInterval);
                // ExecuteScalar runs the INSERT, and its return value is not used.
                SqlHelper.ExecuteScalar(command);

                // update the CustomPollerEnums for the custompoller
                CustomPollerEnumDAL.InsertCustomPollerEnum(customPoller);

                // The returned ID is the one the caller put on customPoller.
                return customPoller.CustomPollerID;
            }
        }

        /// <summary>
        /// Rewrites every column except CustomPollerID and refreshes LastChange. An unknown
        /// CustomPollerID matches no row, so nothing is updated and no error is raised.
        /// </summary>
        public void UpdateCustomPoller(CustomPoller customPoller)
        {
            const string sql = @"UPDATE CustomPollers SET UniqueName = @UniqueName, Description = @Description, OID = @OID, MIB = @MIB,
SNMPGetType = @SNMPGetType, NetObjectPrefix = @NetObjectPrefix, GroupName = @GroupName, PollerType = @PollerType, 
CustomPollerParserID = @CustomPollerParserID,Format = @Format, Formula = @Formula, LabelType = @LabelType, LabelDetail = @LabelDetail, Enabled = @Enabled, IncludeHistoricStatistics = @IncludeHistoricStatistics, 
Unit = @Unit, TimeUnitID = @TimeUnitID, TimeUnitQuantity = @TimeUnitQuantity, DefaultDisplayTimeUnitID = @DefaultDisplayTimeUnitID, ColumnNumber=@ColumnNumber, PollInterval=@PollInterval, LastChange = GETUTCDATE()
WHERE CustomPollerID = @CustomPollerID";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.AddWithValue("CustomPollerID", customPoller.CustomPollerID);
                command.Parameters.AddWithValue("UniqueName", customPoller.UniqueName);
                command.Parameters.AddWithValue("Description", customPoller.Description);
                command.Parameters.AddWithValue("OID", customPoller.OID);
                command.Parameters.AddWithValue("MIB", customPoller.MIB);
                command.Parameters.AddWithValue("SNMPGetType", customPoller.SNMPGetType);
                command.Parameters.AddWithValue("NetObjectPrefix", customPoller.NetObjectPrefix);
                command.Parameters.AddWithValue("GroupName", customPoller.GroupName);
                // Uses the same single-letter code mapping as the insert, so reads through
                // MapCustomPollerType see the same spelling.
                command.Parameters.AddWithValue("PollerType", ReMapCustomPollerType(customPoller.PollerType));
                command.Parameters.AddWithValue("CustomPollerParserID", customPoller.CustomPollerParserID);
                command.Parameters.AddWithValue("Format", customPoller.Format);
                command.Parameters.AddWithValue("Formula", customPoller.Formula);
                command.Parameters.AddWithValue("LabelType", ReMapLabelType(customPoller.LabelType));
                command.Parameters.AddWithValue("LabelDetail", customPoller.LabelDetail);
                command.Parameters.AddWithValue("Enabled", customPoller.Enabled);
                command.Parameters.AddWithValue("IncludeHistoricStatistics", customPoller.IncludeHistoricStatistics);
                command.Parameters.AddWithValue("Unit", customPoller.Unit);
                command.Parameters.AddWithValue("TimeUnitID", customPoller.TimeUnitID);
                command.Parameters.AddWithValue("TimeUnitQuantity", customPoller.TimeUnitQuantity);
                command.Parameters.AddWithValue("DefaultDisplayTimeUnitID", customPoller.DefaultDisplayTimeUnitID);
                command.Parameters.AddWithValue("ColumnNumber", customPoller.ColumnNumber);
                command.Parameters.AddWithValue("PollInterval", customPoller.PollInterval);
                SqlHelper.ExecuteScalar(command);
            }

            // update the CustomPollerEnums for the custompoller
            CustomPollerEnumDAL.UpdateCustomPollerEnum(customPoller);
        }
        
        /// <summary>
        /// Changes only Enabled; unlike UpdateCustomPoller, it leaves LastChange and the enum rows
        /// untouched.
        /// </summary>
        public void UpdateCustomPollerEnabledField(Guid customPollerID, Boolean enabled)
        {
            const string sql = @"UPDATE CustomPollers SET Enabled = @Enabled WHERE CustomPollerID = @CustomPollerID";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.AddWithValue("CustomPollerID", customPollerID);
                command.Parameters.AddWithValue("Enabled", enabled);
                SqlHelper.ExecuteScalar(command);
            }
        }

        public void DeleteCustomPoller(Guid customPollerId)
        {
            // Both statements run as one batch: the ID is first recorded in DeletedCustomPollers,
            // then the poller row is removed. Assignments are not deleted here;
            // DeleteCustomPollerAssignment does that separately.
            const string sql = @"
INSERT INTO DeletedCustomPollers (CustomPollerID) VALUES (@CustomPollerID)
DELETE FROM CustomPollers WHERE CustomPollerID=@CustomPollerID";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.AddWithValue("CustomPollerID", customPollerId);
                SqlHelper.ExecuteNonQuery(command);
            }
        }

        public void DeleteCustomPollerAssignment(Guid customPollerId)
        {
            // Removes every assignment of the poller, whether it is on a node or an interface.
            const string sql = @"DELETE FROM CustomPollerAssignment WHERE CustomPollerID=@CustomPollerID";

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.AddWithValue("CustomPollerID", customPollerId);
                SqlHelper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Returns the distinct (unduplicated) custom pollers group names.
        /// </summary>
        /// <returns></returns>
        public List<string> GetCustomPollerGroups()
        {
            // DISTINCT without ORDER BY, so the group order is whatever the server returns.
            const string sql = @"SELECT DISTINCT GroupName from CustomPollers WITH(NOLOCK)";
            List<string> groups = new List<string>();
            using (SqlCommand command = this.SqlHelper.GetTextCommand(sql))
            {
                using (IDataReader reader = this.SqlHelper.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        groups.Add(this.DatabaseFunctions.GetString(reader, "GroupName"));
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// Maps one row by column name, so it also works on the wider join result used in
        /// GetCustomPollerByAssignmentId. For every poller mapped, it also loads the full time-unit
        /// list and the poller's enum values through other DALs, so list methods make two extra
        /// calls per poller.
        /// </summary>
        private CustomPoller CreateCustomPoller(IDataReader reader)
        {
            CustomPoller poller = new CustomPoller();
            poller.CustomPollerID = this.DatabaseFunctions.GetGuid(reader, "CustomPollerID");
            poller.CustomPollerParserID = this.DatabaseFunctions.GetInt32(reader, "CustomPollerParserID");
            poller.DefaultDisplayTimeUnitID = this.DatabaseFunctions.GetInt32(reader, "DefaultDisplayTimeUnitID");
            poller.Description = this.DatabaseFunctions.GetString(reader, "Description");
            poller.Enabled = this.DatabaseFunctions.GetBoolean(reader, "Enabled");
            poller.Format = this.DatabaseFunctions.GetString(reader, "Format");
            poller.GroupName = this.DatabaseFunctions.GetString(reader, "GroupName");
            poller.IncludeHistoricStatistics = this.DatabaseFunctions.GetBoolean(reader, "IncludeHistoricStatistics");
            poller.LastChange = this.DatabaseFunctions.GetDateTime(reader, "LastChange");
            poller.MIB = this.DatabaseFunctions.GetString(reader, "MIB");
            poller.NetObjectPrefix = this.DatabaseFunctions.GetString(reader, "NetObjectPrefix");
            poller.OID = this.DatabaseFunctions.GetString(reader, "OID");
            // An unknown PollerType code throws from MapCustomPollerType and aborts the whole
            // fill.
            poller.PollerType = MapCustomPollerType(this.DatabaseFunctions.GetString(reader, "PollerType"));
            if (poller.PollerType == CustomPollerType.COUNTER)
                poller.TimeUnitID = 1;
            poller.SNMPGetType = this.DatabaseFunctions.GetString(reader, "SNMPGetType");
            poller.TimeUnitID = this.DatabaseFunctions.GetInt32(reader, "TimeUnitID");
            poller.TimeUnitQuantity = this.DatabaseFunctions.GetInt32(reader, "TimeUnitQuantity");
            poller.UniqueName = this.DatabaseFunctions.GetString(reader, "UniqueName");
            poller.Unit = this.DatabaseFunctions.GetString(reader, "Unit");
            poller.ColumnNumber = this.DatabaseFunctions.GetInt32(reader, "ColumnNumber");
            poller.Formula = this.DatabaseFunctions.GetString(reader, "Formula");
            // An unknown LabelType string throws in the same way; NULL or empty reads as NONE.
            poller.LabelType = MapLabelType(this.DatabaseFunctions.GetString(reader, "LabelType"));
            poller.LabelDetail = this.DatabaseFunctions.GetString(reader, "LabelDetail");
            poller.TimeUnits = TimeUnitDAL.GetTimeUnits();
            poller.PollerEnums = CustomPollerEnumDAL.GetCustomPollerEnums(poller.CustomPollerID);
            poller.PollInterval = this.DatabaseFunctions.GetInt32(reader, "PollInterval");
            return poller;
        }

        /// <summary>
        /// Reads label strings case-insensitively, so the stored SameTable reads back as SAMETABLE.
        /// Null or empty means NONE, matching the empty string ReMapLabelType stores for NONE. Any
        /// other text throws.
        /// </summary>
        private CustomPollerLabelType MapLabelType(string labelType)
        {
            if (String.IsNullOrEmpty(labelType))
                return CustomPollerLabelType.NONE;
            switch (labelType.ToUpperInvariant())
            {
                case "INTERFACE": return CustomPollerLabelType.INTERFACE;
                case "SAMETABLE": return CustomPollerLabelType.SAMETABLE;
                case "GENERIC": return CustomPollerLabelType.GENERIC;
            }
            throw new ArgumentOutOfRangeException(string.Format("Unexpected custom poller label type {0}", labelType));
        }

        /// <summary>
        /// Inverse of MapLabelType, and these mixed-case spellings are what gets stored. An enum
        /// value outside the four listed throws, with its numeric value in the message.
        /// </summary>
        private string ReMapLabelType(CustomPollerLabelType type)
        {
            switch (type)
            {
                case CustomPollerLabelType.INTERFACE: return "Interface";
                case CustomPollerLabelType.SAMETABLE: return "SameTable";
                case CustomPollerLabelType.GENERIC:   return "Generic";
                case CustomPollerLabelType.NONE:      return String.Empty;
            }
            throw new ArgumentOutOfRangeException(string.Format("Unexpected custom poller label type {0}", ((int)type).ToString()));
        }

        /// <summary>
        /// The codes C, R, S and F are the same letters the SQL filters in this class compare
        /// against. The comparison ignores case. pollerType must not be null, because
        /// ToUpperInvariant is called on it.
        /// </summary>
        private CustomPollerType MapCustomPollerType(string pollerType)
        {
            switch (pollerType.ToUpperInvariant())
            {
                case "C": return CustomPollerType.COUNTER;
                case "R": return CustomPollerType.RATE;
                case "S": return CustomPollerType.STATUS;
                case "F": return CustomPollerType.FLAGS;
            }
            throw new ArgumentOutOfRangeException(string.Format("Unexpected custom poller type {0}", pollerType));
        }

        /// <summary>
        /// Inverse of MapCustomPollerType; it writes the upper-case letter, so a stored code
        /// round-trips to the same enum value.
        /// </summary>
        private string ReMapCustomPollerType(CustomPollerType type)
        {
            switch(type)
            {
                case CustomPollerType.COUNTER: return "C";
                case CustomPollerType.RATE: return "R";
                case CustomPollerType.STATUS: return "S";
                case CustomPollerType.FLAGS: return "F";
            }
            throw new ArgumentOutOfRangeException(string.Format("Unexpected custom poller type {0}", type));
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, so it's
        /// becomes it''s. Null stays null, and string.Format then renders it as an empty string,
        /// giving RowID = ''.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

        #region Pollers and ResourcesHostEditor
        /// <summary>
        /// Returns data for the top x number of pollers based on the maxRecords param.
        /// </summary>
        /// <param name="maxRecords"></param>
        /// <returns></returns>
        public DataTable GetCustomPollerTopXXResourceData(int maxRecords, CustomPollerType customPollerType, Guid customPollerID, string sortOrder, List<int> limitationIDs)
        {
            // The poller is read first only to learn its NetObjectPrefix; a prefix of N leaves out
            // the Interfaces column and join.
            CustomPoller customPoller = GetCustomPoller(customPollerID);
            // A null sortOrder, or anything other than desc after trimming and ignoring case,
            // sorts ascending.
            string direction = (sortOrder != null && sortOrder.Trim().Equals("desc", StringComparison.InvariantCultureIgnoreCase)) ? "desc" : "asc";

            StringBuilder sql = new StringBuilder();
            // maxRecords is an int and goes straight into TOP as digits.
            sql.Append("SELECT TOP " + maxRecords.ToString() + " ");
            sql.Append(" Nodes.Caption AS NodeCaption ");
            if (customPoller.NetObjectPrefix != "N")
                sql.Append(",Interfaces.Caption AS InterfaceCaption ");
            sql.Append(",CustomPollers.NetObjectPrefix AS NetObjectPrefix ");
            sql.Append(",CustomPollerAssignment.NodeID AS NodeID ");
            sql.Append(",CustomPollerAssignment.InterfaceID AS InterfaceID ");
            // STATUS rows show the status text. Every other type, FLAGS included, shows Rate times
            // the poller's TimeUnits.Seconds (1 when there is no time unit), cast to text: Rate
            // 0.5 with a 60-second unit shows 30.
            if (customPollerType == CustomPollerType.STATUS)
                sql.Append(",CustomPollerStatus.Status AS CurrentStatus ");
            else
                sql.Append(",Cast(ISNULL(TimeUnits.Seconds,1) * CustomPollerStatus.Rate AS varchar(1000)) AS CurrentStatus ");
            sql.Append(",CustomPollerStatus.DateTime AS LastPolled ");
            sql.Append(",CustomPollers.PollerType AS PollerType ");
            sql.Append(" FROM CustomPollers WITH(NOLOCK) ");
            sql.Append(" INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON ");
            sql.Append(" CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID ");
            // STATUS and FLAGS both match pollers stored as S or F, and RATE and COUNTER both
            // match R or C, so the requested type only picks the family. In the ON clause of this
            // inner join, these tests filter the same way a WHERE would.
            if (customPollerType == CustomPollerType.STATUS || customPollerType == CustomPollerType.FLAGS)
                sql.Append(" AND (CustomPollers.PollerType='S' OR CustomPollers.PollerType='F') ");
            else
                sql.Append(" AND (CustomPollers.PollerType='R' OR CustomPollers.PollerType='C') ");
            // The GUID is rendered in its standard text form inside quotes.
            sql.Append(" AND CustomPollerAssignment.CustomPollerID='" + customPollerID.ToString() + "' ");
            if (customPoller.NetObjectPrefix != "N")
                sql.Append(" LEFT JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID=Interfaces.InterfaceID ");
            sql.Append(" LEFT JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID=Nodes.NodeID ");
            // This condition is true for every type except STATUS, so TimeUnits is joined whenever
            // the selected CurrentStatus refers to it.
            if (customPollerType != CustomPollerType.STATUS || customPollerType == CustomPollerType.FLAGS)
                sql.Append(" LEFT JOIN TimeUnits WITH(NOLOCK) ON CustomPollers.TimeUnitID=TimeUnits.ID ");
            sql.Append(" LEFT JOIN CustomPollerStatus WITH(NOLOCK) ON ");
            sql.Append(" CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatus.CustomPollerAssignmentID ");
            // WHERE 1=1 gives the statement a WHERE clause before the text is passed to
            // Limitation.LimitSQL.
            sql.Append(" WHERE 1=1 ");
            // Status-like types sort by RawStatus. Rate-like types sort by the same scaled product
            // shown in CurrentStatus, so the sort is numeric rather than by the varchar text.
            if (customPollerType == CustomPollerType.STATUS || customPollerType == CustomPollerType.FLAGS)
                sql.Append(" ORDER BY CustomPollerStatus.RawStatus " + direction);
            else
                sql.Append(" ORDER BY (ISNULL(TimeUnits.Seconds,1) * CustomPollerStatus.Rate) " + direction);

            // limit the sql
            string limitedSQL = this.Limitation.LimitSQL(sql.ToString(), limitationIDs);

            DataTable dt = SqlHelper.ExecuteDataTable(SqlHelper.GetTextCommand(limitedSQL));
            dt.TableName = "CustomPollerTopXXResourceData";
            return dt;
        }

        /// <summary>
        /// Lists every assignment of one poller with its current value. Rate values come from the
        /// R/C branch and status text from the S/F branch. Both branches filter on the same
        /// CustomPollerID, so only the branch matching the poller's stored type returns rows. UNION
        /// also removes identical rows.
        /// </summary>
        public DataTable GetCustomPollerStatusSummaryResourceData(Guid customPollerID, List<int> limitationIDs)
        {
            bool showInterfaces = GetCustomPoller(customPollerID).NetObjectPrefix != "N";

            StringBuilder sql = new StringBuilder();

            sql.Append(" SELECT ");
            sql.Append("Nodes.Caption AS NodeCaption ");
            // When interfaces are hidden, both branches select the literal '' so the two halves
            // keep the same column list, which UNION requires.
            sql.AppendFormat(",{0} AS InterfaceCaption ", showInterfaces ? "Interfaces.Caption" : "''");
            sql.Append(",CustomPollers.NetObjectPrefix AS NetObjectPrefix ");
            sql.Append(",CustomPollerAssignment.NodeID AS NodeID ");
            sql.Append(",CustomPollerAssignment.InterfaceID AS InterfaceID ");
            // Same scaling as in the top-XX query: Rate times the unit's seconds, with a factor of
            // 1 when there is no time unit.
            sql.Append(",Cast(ISNULL(TimeUnits.Seconds,1) * CustomPollerStatus.Rate AS varchar(1000)) AS CurrentStatus ");
            sql.Append(",CustomPollerStatus.DateTime AS LastPolled ");
            sql.Append(",CustomPollers.PollerType AS PollerType ");
            sql.Append("FROM CustomPollers ");
            sql.Append("INNER JOIN CustomPollerAssignment ON ");
            sql.Append("CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID ");
            sql.Append("AND (CustomPollers.PollerType='R' OR CustomPollers.PollerType='C') ");
            sql.Append("AND CustomPollerAssignment.CustomPollerID='" + customPollerID.ToString() + "' ");
            if (showInterfaces)
                sql.Append("LEFT JOIN Interfaces ON CustomPollerAssignment.InterfaceID=Interfaces.InterfaceID ");
            // The INNER JOIN on Nodes drops assignments whose node row no longer exists.
            sql.Append("INNER JOIN Nodes ON CustomPollerAssignment.NodeID=Nodes.NodeID ");
            sql.Append("LEFT JOIN TimeUnits ON CustomPollers.TimeUnitID=TimeUnits.ID ");
            sql.Append("LEFT JOIN CustomPollerStatus ON ");
            sql.Append("CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatus.CustomPollerAssignmentID ");
            sql.Append(" WHERE 1=1 ");
            sql.Append(" UNION ( ");
            sql.Append("SELECT ");
            sql.Append("Nodes.Caption AS NodeCaption ");
            sql.AppendFormat(",{0} AS InterfaceCaption ", showInterfaces ? "Interfaces.Caption" : "''");
            sql.Append(",CustomPollers.NetObjectPrefix AS NetObjectPrefix ");
            sql.Append(",CustomPollerAssignment.NodeID AS NodeID ");
            sql.Append(",CustomPollerAssignment.InterfaceID AS InterfaceID ");
            // The status branch shows Status as stored and has no time-unit join.
            sql.Append(",CustomPollerStatus.Status AS CurrentStatus ");
            sql.Append(",CustomPollerStatus.DateTime AS LastPolled ");
            sql.Append(",CustomPollers.PollerType AS PollerType ");
            sql.Append("FROM CustomPollers ");
            sql.Append("INNER JOIN CustomPollerAssignment ON ");
            sql.Append("CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID ");
            sql.Append("AND (CustomPollers.PollerType='S' OR CustomPollers.PollerType='F')");
            sql.Append("AND CustomPollerAssignment.CustomPollerID='" + customPollerID.ToString() + "' ");
            if (showInterfaces)
                sql.Append("LEFT JOIN Interfaces ON CustomPollerAssignment.InterfaceID=Interfaces.InterfaceID ");
            sql.Append("INNER JOIN Nodes ON CustomPollerAssignment.NodeID=Nodes.NodeID ");
            sql.Append("LEFT JOIN CustomPollerStatus ON ");
            sql.Append("CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatus.CustomPollerAssignmentID ");
            sql.Append(" WHERE 1=1 ");
            // This ORDER BY applies to the combined result of both branches.
            sql.Append(") ORDER BY NodeCaption,InterfaceCaption");

            // limit the sql
            string limitedSQL = this.Limitation.LimitSQL(sql.ToString(), limitationIDs);

            DataTable dt = SqlHelper.ExecuteDataTable(SqlHelper.GetTextCommand(limitedSQL));
            dt.TableName = "CustomPollerStatusSummaryResourceData";
            return dt;
        }
        #endregion

        #region Custom Poller Charts
        /// <summary>
        /// Gets custom poller history data for an interface.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="interfaceId">The interfaceId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerInterfaceChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int interfaceId, string rowID)
        {
            // The filter is plain SQL text that refers to the Interfaces table joined in the chart
            // query; the int renders as digits, for example Interfaces.InterfaceID = 42.
            string netObjectCondition = string.Format("Interfaces.InterfaceID = {0}", interfaceId);
            return GetCustomPollerChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID);
        }

        /// <summary>
        /// Gets custom poller history data for a node.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="nodeId">The nodeId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerNodeChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int nodeId, string rowID)
        {
            // Filters on the Nodes table joined in the chart query, so node assignments and the
            // node's interface assignments both match.
            string netObjectCondition = string.Format("Nodes.NodeID = {0}", nodeId);
            return GetCustomPollerChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID);
        }

        /// <summary>
        /// Gets custom poller history data for the summary page
        /// </summary>
        /// <returns></returns>
        public DataSet GetCustomPollerSummaryChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval,
                                                       string limitation, string rowID)
        {
            // An empty condition means no object filter, so all assignments of the poller
            // contribute.
            return GetCustomPollerChartData(customPollerID, dateBegin, dateEnd, interval, string.Empty, limitation, rowID);
        }

        /// <summary>
        /// Returns a DataSet with one table per charted row ID; each table holds Average, the mean
        /// of AvgRate per time bucket, with the row ID as Label. A given rowID charts just that
        /// row. An empty rowID charts every row ID the poller has status for, or, if there is none,
        /// runs one query for RowID ''.
        /// </summary>
        public DataSet GetCustomPollerChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string netObjectCondition, string limitation, string rowID)
        {
            DataSet history = new DataSet();

            StringBuilder sql = new StringBuilder();
            // The variables are declared once because the template below may be appended several
            // times into one batch, and repeating a DECLARE of the same name would fail.
            sql.Append(@"declare @basisDate datetime 
				declare @startInterval int
				declare @endInterval int
		
				set @basisDate = '1970-01-01'
				");

            // Each sample's minutes since @basisDate are integer-divided by @IntervalMinutes, and
            // the bucket start is rebuilt by multiplying back: with interval 60, a sample 165
            // minutes after the basis falls in bucket 2 and is labelled basis + 120 minutes.
            // interval must be positive, since 0 makes the division fail on the server. The SQL
            // has no braces besides {0}, {1} and {2}, so adding any would need them doubled for
            // string.Format.
            string historySqlTemplate = @" SELECT @startInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes,
					   @endInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes - 1

				SELECT DateAdd(minute, IntervalNumber * @IntervalMinutes, @basisDate) as [DateTime],
					avg(AvgRate) as [Average], RowID as [Label]
				FROM (
					Select DateDiff(minute, @basisDate, [DateTime]) / @IntervalMinutes as IntervalNumber, 
						CustomPollerStatistics.Archive, CustomPollerStatistics.MinRate, CustomPollerStatistics.AvgRate,
						CustomPollerStatistics.MaxRate, CustomPollerStatistics.Total, CustomPollerStatistics.RawStatus, CustomPollerStatistics.Status, CustomPollerStatistics.RowID
					From CustomPollerStatistics WITH(NOLOCK) JOIN CustomPollerAssignment ON 
						CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatistics.CustomPollerAssignmentID  
					INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID  
						LEFT JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID = Interfaces.InterfaceID  
					WHERE CustomPollerAssignment.CustomPollerId = @CustomPollerId AND
						DateTime >= @StartDate AND DateTime <= @EndDate AND CustomPollerStatistics.RowID = '{0}' {1} {2}

				) a
				 GROUP BY IntervalNumber, RowID
				Order By [DateTime] 
				";

            // Row IDs are collected for the poller across all its assignments, without
            // netObjectCondition, so a node or interface chart may also query row IDs that exist
            // only on other objects; those queries return empty tables.
            List<string> rowIDs = GetCustomPollerRowsData(customPollerID, string.Empty);

            // One query runs when an explicit rowID is given or when the poller has no status rows
            // at all.
            if (!String.IsNullOrEmpty(rowID) || rowIDs.Count == 0)
            {
                // limitation and netObjectCondition are raw SQL, each prefixed with AND only when
                // non-empty.
                sql.AppendFormat(historySqlTemplate, EscapeSqlLiteral(rowID), (string.IsNullOrEmpty(limitation) ? string.Empty : (" AND " + limitation)), (string.IsNullOrEmpty(netObjectCondition) ? string.Empty : (" AND " + netObjectCondition)));
            }
            else
            {
                // Each appended copy returns its own result set; the variable-assigning SELECTs
                // return none, so the tables follow the order of rowIDs.
                foreach (string row in rowIDs)
                {
                    sql.AppendFormat(historySqlTemplate, EscapeSqlLiteral(row), (string.IsNullOrEmpty(limitation) ? string.Empty : (" AND " + limitation)), (string.IsNullOrEmpty(netObjectCondition) ? string.Empty : (" AND " + netObjectCondition)));
                }
            }

            using (SqlCommand command = SqlHelper.GetTextCommand(sql.ToString()))
            {
                command.Parameters.Add("@CustomPollerId", SqlDbType.UniqueIdentifier).Value = customPollerID;
                // Both bounds are converted to UTC before binding, and ToUniversalTime treats a
                // DateTime of Unspecified kind as local time.
                command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = dateBegin.ToUniversalTime();
                command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = dateEnd.ToUniversalTime();
                command.Parameters.Add("@IntervalMinutes", SqlDbType.Int).Value = interval;

                // ExecuteDataSet collects every result set of the batch into the returned DataSet.
                history = this.SqlHelper.ExecuteDataSet(command);
            }
            history.DataSetName = "HistoryDataset";
            return history;
        }
        #endregion

        #region Custom Poller Comparison Charts
        /// <summary>
        /// Gets custom poller comparison history data for an interface.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="interfaceId">The interfaceId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerInterfaceComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int interfaceId, string rowID)
        {
            DataSet history = new DataSet();
            // Wraps the single History table in a DataSet named HistoryDataset, the same shape the
            // other chart methods return.
            string netObjectCondition = string.Format("Interfaces.InterfaceID = {0}", interfaceId);
            history.Tables.Add(GetCustomPollerComparisonChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID));
            history.DataSetName = "HistoryDataset";
            return history;
        }

        /// <summary>
        /// Gets custom poller comparison history data for a node.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="nodeId">The nodeId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerNodeComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int nodeId, string rowID)
        {
            DataSet history = new DataSet();
            // Node filter text, as in GetCustomPollerNodeChartData.
            string netObjectCondition = string.Format("Nodes.NodeID = {0}", nodeId);
            history.Tables.Add(GetCustomPollerComparisonChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID));
            history.DataSetName = "HistoryDataset";
            return history;
        }

        /// <summary>
        /// Gets custom poller comparison history data for the summary page
        /// </summary>
        /// <returns></returns>
        public DataSet GetCustomPollerSummaryComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval,
                                                       string limitation, string rowID)
        {
            // Same wrapping as the interface and node variants, written as an object initializer
            // with no object filter.
            return new DataSet()
                       {
                           Tables =
                               {
                                   GetCustomPollerComparisonChartData(customPollerID, dateBegin, dateEnd, interval,
                                                                      string.Empty, limitation, rowID)
                               },
                           DataSetName = "HistoryDataset"
                       };
        }

        /// <summary>
        /// Like GetCustomPollerChartData, but for exactly one row ID and with no Label column. Per
        /// bucket it returns Rate, the mean of AvgRate, and Total, the sum of Total: two samples
        /// with AvgRate 10 and 20 and Total 5 and 7 give Rate 15 and Total 12. An empty or null
        /// rowID matches RowID ''.
        /// </summary>
        private DataTable GetCustomPollerComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string netObjectCondition, string limitation, string rowID)
        {
            DataTable history = new DataTable();

            string sql = string.Format(@"declare @basisDate datetime 
				declare @startInterval int
				declare @endInterval int
		
				set @basisDate = '1970-01-01'

				SELECT @startInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes,
					   @endInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes - 1

				SELECT DateAdd(minute, IntervalNumber * @IntervalMinutes, @basisDate) as [DateTime],
					avg(AvgRate) as [Rate], sum(Total) as [Total]
				FROM (
					Select DateDiff(minute, @basisDate, [DateTime]) / @IntervalMinutes as IntervalNumber, 
						CustomPollerStatistics.Archive, CustomPollerStatistics.MinRate, CustomPollerStatistics.AvgRate,
						CustomPollerStatistics.MaxRate, CustomPollerStatistics.Total, CustomPollerStatistics.RawStatus, CustomPollerStatistics.Status 
					From CustomPollerStatistics WITH(NOLOCK) JOIN CustomPollerAssignment ON 
						CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatistics.CustomPollerAssignmentID  
					INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID  
						LEFT JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID = Interfaces.InterfaceID  
					WHERE CustomPollerAssignment.CustomPollerId = @CustomPollerId AND
						DateTime >= @StartDate AND DateTime <= @EndDate AND CustomPollerStatistics.RowID = '{0}' {1} {2}

				) a
				 GROUP BY IntervalNumber
				Order By [DateTime]", EscapeSqlLiteral(rowID), (string.IsNullOrEmpty(limitation) ? string.Empty : " AND " + limitation), (string.IsNullOrEmpty(netObjectCondition) ? string.Empty : " AND " + netObjectCondition));

            // Binds the same four parameters as the multi-row chart query, with both dates
            // converted to UTC.
            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.Add("@CustomPollerId", SqlDbType.UniqueIdentifier).Value = customPollerID;
                command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = dateBegin.ToUniversalTime();
                command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = dateEnd.ToUniversalTime();
                command.Parameters.Add("@IntervalMinutes", SqlDbType.Int).Value = interval;

                history = SqlHelper.ExecuteDataTable(command);
            }
            history.TableName = "History";
            return history;
        }
        #endregion

        #region Custom Poller MinMaxAvg Charts
        /// <summary>
        /// Gets custom poller min/max/avg history data for an interface.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="interfaceId">The interfaceId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerInterfaceMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int interfaceId, string rowID)
        {
            DataSet history = new DataSet();
            // Wraps the min/max/avg table in a DataSet named HistoryDataset.
            string netObjectCondition = string.Format("Interfaces.InterfaceID = {0}", interfaceId);
            history.Tables.Add(GetCustomPollerMinMaxAvgChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID));
            history.DataSetName = "HistoryDataset";
            return history;
        }

        /// <summary>
        /// Gets custom poller min/max/avg history data for a node.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <param name="interval"></param>
        /// <param name="limitation">The current limitation for the user.</param>
        /// <param name="nodeId">The nodeId to retrieve custom poller data for.</param>
        /// <returns></returns>
        public DataSet GetCustomPollerNodeMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string limitation, int nodeId, string rowID)
        {
            DataSet history = new DataSet();
            string netObjectCondition = string.Format("Nodes.NodeID = {0}", nodeId);
            history.Tables.Add(GetCustomPollerMinMaxAvgChartData(customPollerID, dateBegin, dateEnd, interval, netObjectCondition, limitation, rowID));
            history.DataSetName = "HistoryDataset";
            return history;
        }

        /// <summary>
        /// Gets custom poller min/max/avg history data for the summary page
        /// </summary>
        /// <returns></returns>
        public DataSet GetCustomPollerSummaryMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval,
                                                       string limitation, string rowID)
        {
            // Summary variant with no object filter, built as an object initializer.
            return new DataSet()
                       {
                           Tables =
                               {
                                   GetCustomPollerMinMaxAvgChartData(customPollerID, dateBegin, dateEnd, interval,
                                                                      string.Empty, limitation, rowID)
                               },
                           DataSetName = "HistoryDataset"
                       };
        }

        /// <summary>
        /// Per bucket, Min, Average and Max are each means of the stored values, so Min is the
        /// average of the MinRate values, not their smallest: MinRate 2 and 6 in one bucket give
        /// Min 4.
        /// </summary>
        private DataTable GetCustomPollerMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, int interval, string netObjectCondition, string limitation, string rowID)
        {
            DataTable history = new DataTable();
            string sql = string.Format(@"declare @basisDate datetime 
				declare @startInterval int
				declare @endInterval int
		
				set @basisDate = '1970-01-01'

				SELECT @startInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes,
					   @endInterval = DateDiff(minute, @basisDate, @StartDate) / @IntervalMinutes - 1

				SELECT DateAdd(minute, IntervalNumber * @IntervalMinutes, @basisDate) as [DateTime],
					avg(MinRate) as [Min], avg(AvgRate) as [Average], avg(MaxRate) as [Max]
				FROM (
					Select DateDiff(minute, @basisDate, [DateTime]) / @IntervalMinutes as IntervalNumber, 
						CustomPollerStatistics.Archive, CustomPollerStatistics.MinRate, CustomPollerStatistics.AvgRate,
						CustomPollerStatistics.MaxRate, CustomPollerStatistics.Total, CustomPollerStatistics.RawStatus, CustomPollerStatistics.Status 
					From CustomPollerStatistics WITH(NOLOCK) JOIN CustomPollerAssignment WITH(NOLOCK) ON 
						CustomPollerAssignment.CustomPollerAssignmentID=CustomPollerStatistics.CustomPollerAssignmentID  
					INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID  
						LEFT JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID = Interfaces.InterfaceID  
					WHERE CustomPollerAssignment.CustomPollerId = @CustomPollerId AND
						DateTime >= @StartDate AND DateTime <= @EndDate AND CustomPollerStatistics.RowID = '{0}' {1} {2}

				) a
				 GROUP BY IntervalNumber
				Order By [DateTime]", EscapeSqlLiteral(rowID), (string.IsNullOrEmpty(limitation) ? string.Empty : " AND " + limitation), string.IsNullOrEmpty(netObjectCondition) ? string.Empty : " AND " + netObjectCondition);

            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.Add("@CustomPollerId", SqlDbType.UniqueIdentifier).Value = customPollerID;
                command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = dateBegin.ToUniversalTime();
                command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = dateEnd.ToUniversalTime();
                command.Parameters.Add("@IntervalMinutes", SqlDbType.Int).Value = interval;
                // Returns a single table, which the wrappers place into a DataSet.
                history = SqlHelper.ExecuteDataTable(command);
            }
            history.TableName = "History";
            return history;
        }
        #endregion

        /// <summary>
        /// Builds the node-level status list (InterfaceID 0) from three UNIONed queries. Rate
        /// pollers (C/R) show Rate scaled by their unit's seconds, and status pollers (S/F) show
        /// Status, or RawStatus as text when Status is NULL. GetSubTree pollers collapse to one
        /// line showing a row count followed by a resource string. A missing group shows as No
        /// Group.
        /// </summary>
        public DataTable GetNodeCustomPollerStatusResourceData(int nodeID, List<int> limitationIDs)
        {
            // count(PollerName) counts the joined rows per poller, and an assignment without
            // status rows still yields one row through the LEFT JOIN, so a subtree poller with no
            // data shows a count of 1. Grouping also by LastPolled splits rows polled at different
            // times into separate lines, for example one line with 12 rows and one with 3.
            const string format = @"SELECT CustomPollers.UniqueName AS PollerName, CustomPollers.NetObjectPrefix AS NetObjectPrefix,
	Cast(CustomPollerStatus.Rate * ISNULL(DTU.Seconds,1.0) AS varchar(1000)) AS CurrentValue,
	CustomPollerStatus.DateTime AS LastPolled,
	CustomPollers.CustomPollerID AS CustomPollerID,
	ISNULL(CustomPollers.GroupName, 'No Group') AS PollerGroupName,
	CustomPollers.PollerType AS PollerType 
FROM CustomPollers WITH(NOLOCK) 
INNER JOIN CustomPollerAssignment WITH(NOLOCK) 
 ON CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID 
	AND (CustomPollers.PollerType='C' OR CustomPollers.PollerType='R') 
	AND CustomPollerAssignment.NodeID=@node
	AND CustomPollerAssignment.InterfaceID=0
	AND CustomPollers.SNMPGetType!='GetSubTree'
INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID
LEFT JOIN TimeUnits AS DTU WITH(NOLOCK) ON DTU.ID=CustomPollers.TimeUnitID 
LEFT JOIN CustomPollerStatus WITH(NOLOCK) ON 
CustomPollerStatus.CustomPollerAssignmentID=CustomPollerAssignment.CustomPollerAssignmentID 
 WHERE 1=1

UNION ( 
SELECT CustomPollers.UniqueName AS PollerName,
	CustomPollers.NetObjectPrefix AS NetObjectPrefix,
	ISNULL(CustomPollerStatus.Status, cast(CustomPollerStatus.RawStatus as varchar(1000))) AS CurrentValue,
	CustomPollerStatus.DateTime AS LastPolled,
	CustomPollers.CustomPollerID AS CustomPollerID,
	ISNULL(CustomPollers.GroupName, 'No Group') AS PollerGroupName,
	CustomPollers.PollerType AS PollerType
FROM CustomPollers 
INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID 
	AND (CustomPollers.PollerType='S' OR CustomPollers.PollerType='F')
	AND CustomPollerAssignment.NodeID=@node
	AND CustomPollerAssignment.InterfaceID=0
	AND CustomPollers.SNMPGetType!='GetSubTree'
INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID
LEFT JOIN CustomPollerStatus WITH(NOLOCK) 
ON CustomPollerStatus.CustomPollerAssignmentID=CustomPollerAssignment.CustomPollerAssignmentID 
 WHERE 1=1
)
 
UNION ( 
SELECT Distinct(PollerName), SubTreePollers.NetObjectPrefix, 
cast(count(PollerName) as varchar(1000)) + N' {0}' as CurrentValue, 
SubTreePollers.LastPolled, SubTreePollers.CustomPollerID, 
SubTreePollers.PollerGroupName, SubTreePollers.PollerType FROM  
(
SELECT CustomPollers.UniqueName AS PollerName,
	CustomPollers.NetObjectPrefix AS NetObjectPrefix,
	ISNULL(CustomPollerStatus.Status, cast(CustomPollerStatus.RawStatus as varchar(1000))) AS CurrentValue,
	CustomPollerStatus.DateTime AS LastPolled,
	CustomPollers.CustomPollerID AS CustomPollerID,
	ISNULL(CustomPollers.GroupName, 'No Group') AS PollerGroupName,
	CustomPollers.PollerType AS PollerType
FROM CustomPollers WITH(NOLOCK) 
INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID 
	AND CustomPollerAssignment.NodeID=@node
	AND CustomPollerAssignment.InterfaceID=0
	AND CustomPollers.SNMPGetType='GetSubTree'
INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID
LEFT JOIN CustomPollerStatus WITH(NOLOCK) 
ON CustomPollerStatus.CustomPollerAssignmentID=CustomPollerAssignment.CustomPollerAssignmentID 
 WHERE 1=1

) as SubTreePollers
group by SubTreePollers.PollerName, SubTreePollers.NetObjectPrefix, SubTreePollers.LastPolled, 
SubTreePollers.PollerGroupName, SubTreePollers.PollerType, SubTreePollers.CustomPollerID
)";

            // The resource text fills {0} inside an N'...' literal after the count and a space;
            // the SQL has no other braces, so adding any would need them doubled.
            string sql = string.Format(format, Resources.NPMLIBCODE_VB0_1);
            // The text is limited first and the @node parameter is bound afterwards, so the
            // limited SQL must still contain @node.
            using (SqlCommand command = SqlHelper.GetTextCommand(Limitation.LimitSQL(sql, limitationIDs)))
            {
                command.Parameters.AddWithValue("node", nodeID);
                DataTable dt = SqlHelper.ExecuteDataTable(command);
                dt.TableName = "NodeCustomPollerStatusResourceData";
                return dt;
            }
        }

        /// <summary>
        /// Interface counterpart of the node query, with a C/R branch and an S/F branch and no
        /// subtree branch, so GetSubTree pollers assigned to the interface are not collapsed and
        /// appear once per status row. INNER JOINs on Nodes and Interfaces drop assignments whose
        /// node or interface row is gone.
        /// </summary>
        public DataTable GetInterfaceCustomPollerStatusResourceData(int interfaceID, List<int> limitationIDs)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT CustomPollers.UniqueName AS PollerName ");
            sql.Append(",CustomPollers.NetObjectPrefix AS NetObjectPrefix ");
            sql.Append(",Cast(CustomPollerStatus.Rate * ");
            sql.Append("ISNULL(DTU.Seconds,1.0) ");
            sql.Append("AS varchar(1000)) AS CurrentValue ");
            sql.Append(",CustomPollerStatus.DateTime AS LastPolled ");
            sql.Append(",CustomPollers.CustomPollerID AS CustomPollerID ");
            sql.Append(",ISNULL(CustomPollers.GroupName,'No Group') ");
            sql.Append("AS PollerGroupName ");
            sql.Append(",CustomPollers.PollerType AS PollerType ");
            sql.Append("FROM CustomPollers WITH(NOLOCK) ");
            sql.Append("INNER JOIN CustomPollerAssignment ON ");
            sql.Append("CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID ");
            sql.Append("AND (CustomPollers.PollerType='C' OR CustomPollers.PollerType='R') ");
            // interfaceID is formatted into the text as digits, once in each branch.
            sql.AppendFormat("AND CustomPollerAssignment.InterfaceID={0} ", interfaceID);
            sql.Append("INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID ");
            sql.Append("INNER JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID = Interfaces.InterfaceID ");
            sql.Append("LEFT JOIN TimeUnits AS DTU WITH(NOLOCK) ON DTU.ID=CustomPollers.TimeUnitID ");
            sql.Append("LEFT JOIN CustomPollerStatus WITH(NOLOCK) ON ");
            sql.Append("CustomPollerStatus.CustomPollerAssignmentID=CustomPollerAssignment.CustomPollerAssignmentID ");
            sql.Append(" WHERE 1=1 ");
            sql.Append("UNION ( ");
            sql.Append("SELECT CustomPollers.UniqueName AS PollerName ");
            sql.Append(",CustomPollers.NetObjectPrefix AS NetObjectPrefix ");
            // Status text is used when present; otherwise RawStatus is cast to text, so both
            // branches return varchar values for CurrentValue.
            sql.Append(",ISNULL(CustomPollerStatus.Status,cast(CustomPollerStatus.RawStatus as varchar(1000))) AS CurrentValue ");
            sql.Append(",CustomPollerStatus.DateTime AS LastPolled ");
            sql.Append(",CustomPollers.CustomPollerID AS CustomPollerID ");
            sql.Append(",ISNULL(CustomPollers.GroupName,'No Group') ");
            sql.Append("AS PollerGroupName ");
            sql.Append(",CustomPollers.PollerType AS PollerType ");
            sql.Append("FROM CustomPollers WITH(NOLOCK) ");
            sql.Append("INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON ");
            sql.Append("CustomPollers.CustomPollerID=CustomPollerAssignment.CustomPollerID ");
            sql.Append("AND (CustomPollers.PollerType='S' OR CustomPollers.PollerType='F')");
            sql.AppendFormat("AND CustomPollerAssignment.InterfaceID={0} ", interfaceID);
            sql.Append("INNER JOIN Nodes WITH(NOLOCK) ON CustomPollerAssignment.NodeID = Nodes.NodeID ");
            sql.Append("INNER JOIN Interfaces WITH(NOLOCK) ON CustomPollerAssignment.InterfaceID = Interfaces.InterfaceID ");
            sql.Append("LEFT JOIN CustomPollerStatus WITH(NOLOCK) ON ");
            sql.Append("CustomPollerStatus.CustomPollerAssignmentID=CustomPollerAssignment.CustomPollerAssignmentID ");
            sql.Append(" WHERE 1=1 ");
            sql.Append(") ");
            // Placed after the closing parenthesis, this ORDER BY sorts the whole union by poller
            // name.
            sql.Append("ORDER BY PollerName");

            // limit the sql
            string limitedSQL = this.Limitation.LimitSQL(sql.ToString(), limitationIDs);

            DataTable dt = SqlHelper.ExecuteDataTable(SqlHelper.GetTextCommand(limitedSQL));
            dt.TableName = "InterfaceCustomPollerStatusResourceData";
            return dt;
        }

        /// <summary>
        /// The condition is completed by GetCustomPollerRowsData, which prefixes it with
        /// CustomPollerAssignment., giving for example CustomPollerAssignment.InterfaceID = 42.
        /// </summary>
        public List<string> GetInterfaceCustomPollerRowsData(Guid customPollerID, int interfaceId)
        {
            return GetCustomPollerRowsData(customPollerID, "InterfaceID = " + interfaceId.ToString());
        }

        /// <summary>
        /// Tests NodeID alone, so row IDs from the node's interface assignments are included as
        /// well.
        /// </summary>
        public List<string> GetNodeCustomPollerRowsData(Guid customPollerID, int nodeId)
        {
            return GetCustomPollerRowsData(customPollerID, "NodeID = " + nodeId.ToString());
        }

        /// <summary>
        /// An empty condition covers every assignment of the poller.
        /// </summary>
        public List<string> GetSummaryCustomPollerRowsData(Guid customPollerID)
        {
            return GetCustomPollerRowsData(customPollerID, string.Empty);
        }

        /// <summary>
        /// Returns each distinct RowID recorded in CustomPollerStatus for the poller, optionally
        /// narrowed to one object. There is no ORDER BY, so the order is whatever the server
        /// returns.
        /// </summary>
        private List<string> GetCustomPollerRowsData(Guid customPollerID, string whereCondition)
        {
            List<string> rows = new List<string>();
            string sql = string.Format(@"SELECT DISTINCT RowID FROM CustomPollerStatus WITH(NOLOCK) 
							INNER JOIN CustomPollerAssignment WITH(NOLOCK) ON CustomPollerAssignment.CustomPollerAssignmentID = CustomPollerStatus.CustomPollerAssignmentID
							WHERE CustomPollerAssignment.CustomPollerID = @CustomPollerID {0}", string.IsNullOrEmpty(whereCondition) ? string.Empty : (" AND CustomPollerAssignment." + whereCondition));
            using (SqlCommand command = SqlHelper.GetTextCommand(sql))
            {
                command.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;

                using (IDataReader reader = SqlHelper.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        rows.Add(DatabaseFunctions.GetString(reader, "RowID"));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Turns a raw row ID into the text shown for that row, depending on the label type of the
        /// poller behind the assignment. A null assignment gives an empty string; otherwise an
        /// empty result from any branch falls back to the row ID itself.
        /// </summary>
        public string GetLabelAndRowIDString(CustomPollerAssignment pollerAssignment, string rowId)
        {
            if (pollerAssignment == null)
                return string.Empty;
            // Reads the poller from the database on every call to get its label type and detail.
            CustomPoller poller = GetCustomPoller(pollerAssignment.CustomPollerID);
            CustomPollerLabelType type = poller.LabelType;
            string label = poller.LabelDetail;
            string result = string.Empty;
            switch (type)
            {
                case CustomPollerLabelType.INTERFACE:
                    // Loads the node's interfaces with sub type 0 on every call and matches
                    // InterfaceIndex against the row ID parsed as an integer. A non-numeric row ID
                    // never matches, so the rowId fallback applies.
                    Interfaces interfaces = InterfaceDAL.GetNodeInterfacesBySubType(pollerAssignment.NodeID, 0);
                    foreach (Interface intf in interfaces)
                    {
                        int indexValue;
                        if (int.TryParse(rowId, out indexValue))
                            if (intf.InterfaceIndex == indexValue)
                            {
                                result = intf.InterfaceName;
                                break;
                            }
                    }
                    break;
                case CustomPollerLabelType.SAMETABLE:
                    // The label comes from CustomPollerLabelDAL, keyed by assignment and row.
                    result = CustomPollerLabelDAL.GetLabel(pollerAssignment.CustomPollerAssignmentID, rowId);
                    break;
                case CustomPollerLabelType.GENERIC:
                    // LabelDetail becomes a prefix: Port and row 3 give Port 3. A null LabelDetail
                    // concatenates as empty, yielding just the row ID.
                    result = label + rowId;
                    break;
                default:
                    // NONE, and any other value, shows the row ID unchanged.
                    result = rowId;
                    break;
            }
            // Also covers an interface with no match and an empty label returned for the
            // same-table type.
            if (string.IsNullOrEmpty(result))
                result = rowId;
            return result;
        }
        #endregion
    }
}
