/*
 * Keeps the Interfaces table in step with the Interface model of Orion Core. All reads build
 * objects through CreateInterface, and all writes bind values through AddParameters.
 * DeleteInterface is the only method that reaches beyond the table. It first reads the row, then
 * removes its scheduled jobs and poller assignments, then the row itself, and finally writes an
 * event. RecomputeNodeChildStatus reads the node's interfaces through the same queries and writes
 * the summary back to Nodes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Unity;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Reads and writes the interfaces of nodes in the Interfaces table.
    /// </summary>
    internal class InterfaceDAL : IInterfaceDAL
    {
        /// <summary>
        /// The EventType passed to EventsDAL.InsertEvent for the removal event.
        /// </summary>
        private const int InterfaceRemovedEventType = 12;

        /// <summary>
        /// The five dependencies are set by Unity property injection. EventsDAL,
        /// CustomPollerAssignmentDAL and SnmpJobFactory are used only by DeleteInterface.
        /// </summary>
        [Dependency]
        public IEventsDAL EventsDAL { get; set; }

        [Dependency]
        public IDatabaseFunctions DatabaseFunctions { get; set; }

        [Dependency]
        public ISqlHelper SqlHelper { get; set; }

        [Dependency]
        public ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        [Dependency]
        public ISnmpJobFactory SnmpJobFactory { get; set; }

        /// <summary>
        /// Sets the node's ChildStatus from its interfaces: Down when one is down, Warning when one
        /// is in any other state than up, shut down or unmanaged, Up otherwise, and Unknown for a
        /// node without interfaces.
        /// </summary>
        public void RecomputeNodeChildStatus(int nodeID)
        {
            // Each interface's int Status is cast to ObjectStatus. The Down check runs first, so a
            // node with one Down and one Warning interface gets Down.
            List<ObjectStatus> statuses = GetNodeInterfaces(nodeID).Select(i => (ObjectStatus)i.Status).ToList();
            ObjectStatus childStatus = ObjectStatus.Unknown;
            // LowerLayerDown counts as Down here. Example: [Up, Shutdown] gives Up, [Up, Unknown]
            // gives Warning, and an empty list skips all three branches and keeps Unknown.
            if (statuses.Any(s => s == ObjectStatus.Down || s == ObjectStatus.LowerLayerDown))
                childStatus = ObjectStatus.Down;
            else if (statuses.Any(s => s != ObjectStatus.Up && s != ObjectStatus.Shutdown && s != ObjectStatus.Unmanaged))
                childStatus = ObjectStatus.Warning;
            else if (statuses.Count > 0)
                childStatus = ObjectStatus.Up;

            // The status is stored as its int value. A nodeID with no Nodes row updates nothing
            // and raises no error.
            using (SqlCommand cmd = SqlHelper.GetTextCommand("UPDATE Nodes SET ChildStatus=@ChildStatus WHERE NodeID=@NodeID"))
            {
                cmd.Parameters.AddWithValue("@ChildStatus", (int)childStatus);
                cmd.Parameters.AddWithValue("@NodeID", nodeID);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Sets the poll interval of every interface of the nodes that the engine polls.
        /// </summary>
        public void BulkUpdateInterfacePollingInterval(int pollInterval, int engineId)
        {
            // The subquery picks every node whose EngineID matches, so the new interval reaches
            // all interfaces of those nodes at once.
            const string sql = "UPDATE Interfaces SET PollInterval=@PollInterval WHERE NodeID IN (SELECT NodeID FROM Nodes WHERE EngineID=@EngineID)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@PollInterval", pollInterval);
                cmd.Parameters.AddWithValue("@EngineID", engineId);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        public int CreateNewInterface(Interface _interface)
        {
            // No existence check, so this overload always inserts a new row.
            return CreateNewInterface(_interface, false);
        }

        /// <summary>
        /// With checkIfAlreadyExists, an interface of the node with the same index is reused.
        /// </summary>
        public int CreateNewInterface(Interface _interface, bool checkIfAlreadyExists)
        {
            // The check query matches on NodeID and InterfaceIndex. With checkIfAlreadyExists, a
            // second create for node 3, index 7 returns the first row's id and inserts nothing.
            return InsertInterface(_interface, checkIfAlreadyExists
                ? "SELECT InterfaceID FROM Interfaces WHERE NodeID=@NodeID AND InterfaceIndex=@InterfaceIndex"
                : null);
        }

        /// <summary>
        /// Inserts the interface unless checkQuery (which may use the interface's columns as
        /// parameters) finds an InterfaceID; returns the new or found id and sets it on the interface.
        /// </summary>
        public int InsertInterface(Interface _interface, string checkQuery)
        {
            // An empty or null checkQuery skips the lookup and always inserts.
            if (!string.IsNullOrEmpty(checkQuery))
            {
                using (SqlCommand cmd = SqlHelper.GetTextCommand(checkQuery))
                {
                    // The check query gets the full parameter set, so it may refer to any
                    // interface column.
                    AddParameters(cmd, _interface);
                    object existing = SqlHelper.ExecuteScalar(cmd);
                    // ExecuteScalar gives null when no row matches and DBNull when the first
                    // column is null; both fall through to the insert.
                    if (existing != null && existing != DBNull.Value)
                        return _interface.InterfaceID = Convert.ToInt32(existing);
                }
            }

            // SELECT SCOPE_IDENTITY() runs in the same batch, so it returns the identity made by
            // this INSERT.
            const string sql = @"INSERT INTO Interfaces (NodeID, InterfaceIndex, InterfaceName, Caption, InterfaceType, InterfaceSubType, Status, UnManaged, PollInterval, StatCollection)
VALUES (@NodeID, @InterfaceIndex, @InterfaceName, @Caption, @InterfaceType, @InterfaceSubType, @Status, @UnManaged, @PollInterval, @StatCollection)
SELECT SCOPE_IDENTITY()";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                AddParameters(cmd, _interface);
                // The new id is written back onto the object, so the caller's Interface holds it
                // after the call.
                return _interface.InterfaceID = Convert.ToInt32(SqlHelper.ExecuteScalar(cmd));
            }
        }

        public void UpdateInterface(Interface _interface)
        {
            // Every column, NodeID included, is overwritten from the object, keyed by InterfaceID;
            // an id with no row updates nothing.
            const string sql = @"UPDATE Interfaces SET NodeID=@NodeID, InterfaceIndex=@InterfaceIndex, InterfaceName=@InterfaceName, Caption=@Caption,
InterfaceType=@InterfaceType, InterfaceSubType=@InterfaceSubType, Status=@Status, UnManaged=@UnManaged, PollInterval=@PollInterval, StatCollection=@StatCollection
WHERE InterfaceID=@InterfaceID";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                AddParameters(cmd, _interface);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        public void DeleteInterface(Interface _interface)
        {
            // Deletes by id only; the other fields of the object are not used.
            DeleteInterface(_interface.InterfaceID);
        }

        /// <summary>
        /// Deletes the interface with its scheduled jobs and custom poller assignments and writes an
        /// Interface Removed event; an unknown id does nothing.
        /// </summary>
        public void DeleteInterface(int interfaceId)
        {
            // The row is read before anything is removed. It supplies NodeID and Caption for the
            // event, which could not be read after the DELETE, and it makes an unknown id return
            // with nothing changed.
            Interface deleted = GetNpmInterface(interfaceId);
            if (deleted == null)
                return;

            // Jobs and custom poller assignments are removed before the Interfaces row.
            SnmpJobFactory.DeleteScheduledJobsForInterface(interfaceId);
            foreach (var assignment in CustomPollerAssignmentDAL.GetAssignmentsForInterface(interfaceId))
                CustomPollerAssignmentDAL.DeleteAssignment(assignment);

            using (SqlCommand cmd = SqlHelper.GetTextCommand("DELETE FROM Interfaces WHERE InterfaceID=@InterfaceID"))
            {
                cmd.Parameters.AddWithValue("@InterfaceID", interfaceId);
                SqlHelper.ExecuteNonQuery(cmd);
            }

            // Written after the row is gone. A null Caption falls back to InterfaceName; with both
            // null the message reads "Interface  was removed".
            EventsDAL.InsertEvent(deleted.NodeID, interfaceId, "I", InterfaceRemovedEventType,
                string.Format("Interface {0} was removed", deleted.Caption ?? deleted.InterfaceName));
        }

        /// <summary>
        /// The interface, or null when there is none with this id.
        /// </summary>
        public Interface GetNpmInterface(int interfaceID)
        {
            // WITH(NOLOCK) reads without shared locks, so it can return rows of transactions not
            // yet committed; the other reads here use the same hint.
            return Interfaces.GetCollectionItem<Interfaces>(CreateInterface, "SELECT * FROM Interfaces WITH(NOLOCK) WHERE InterfaceID=@InterfaceID",
                new SqlParameter("@InterfaceID", interfaceID));
        }

        /// <summary>
        /// Kept for callers of the older NPM model; using it raises a compiler warning.
        /// </summary>
        [Obsolete("Use GetNpmInterface")]
        public NPM.Common.Models.Interface GetInterface(int interfaceID)
        {
            Interface found = GetNpmInterface(interfaceID);
            if (found == null)
                return null;
            // The older model has no PollInterval or StatCollection, so those two values are
            // dropped in the copy.
            return new NPM.Common.Models.Interface
            {
                InterfaceID = found.InterfaceID,
                NodeID = found.NodeID,
                InterfaceIndex = found.InterfaceIndex,
                InterfaceName = found.InterfaceName,
                Caption = found.Caption,
                InterfaceType = found.InterfaceType,
                InterfaceSubType = found.InterfaceSubType,
                Status = found.Status,
                UnManaged = found.UnManaged
            };
        }

        public int GetInterfaceCount()
        {
            // Counts the interfaces of all nodes, not of one.
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT COUNT(*) FROM Interfaces WITH(NOLOCK)"))
            {
                return Convert.ToInt32(SqlHelper.ExecuteScalar(cmd));
            }
        }

        /// <summary>
        /// The values of the named columns of the interface; names that are no column are left out.
        /// </summary>
        public Dictionary<string, object> GetInterfaceCustomProperties(int interfaceId, ICollection<string> properties)
        {
            // Keys are case-insensitive, so names differing only in case end up as a single entry.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT * FROM Interfaces WITH(NOLOCK) WHERE InterfaceID=@InterfaceID"))
            {
                cmd.Parameters.AddWithValue("@InterfaceID", interfaceId);
                DataTable table = SqlHelper.ExecuteDataTable(cmd);
                // An unknown interface id gives an empty dictionary, not null.
                if (table.Rows.Count == 0)
                    return result;
                // Names that are not columns are skipped rather than failing. A column holding SQL
                // NULL comes back as DBNull.Value.
                foreach (string property in properties.Where(p => table.Columns.Contains(p)))
                    result[property] = table.Rows[0][property];
            }
            return result;
        }

        public Interfaces GetInterfaces()
        {
            // Loads every interface, ordered by node and then by index.
            return Interfaces.FillCollection<Interfaces>(CreateInterface, "SELECT * FROM Interfaces WITH(NOLOCK) ORDER BY NodeID, InterfaceIndex");
        }

        public Interfaces GetInterfacesByIds(int[] ids)
        {
            return GetInterfacesIn("InterfaceID", ids);
        }

        public IList<int> GetNodeInterfaceIndexes(int nodeID)
        {
            // Ascending by index, following the ORDER BY in GetInterfacesIn.
            return GetNodeInterfaces(nodeID).Select(i => i.InterfaceIndex).ToList();
        }

        public IList<int> GetNodeInterfaceIndexesBySubType(int nodeID, int interfaceSubType)
        {
            return GetNodeInterfacesBySubType(nodeID, interfaceSubType).Select(i => i.InterfaceIndex).ToList();
        }

        public Interfaces GetNodeInterfaces(int nodeID)
        {
            // Goes through the same parameterised IN query as the id and multi-node lookups.
            return GetInterfacesIn("NodeID", new[] { nodeID });
        }

        public Interfaces GetNodeInterfacesBySubType(int nodeID, int interfaceSubType)
        {
            // Ordered by index only, since a single node is read.
            const string sql = "SELECT * FROM Interfaces WITH(NOLOCK) WHERE NodeID=@NodeID AND InterfaceSubType=@InterfaceSubType ORDER BY InterfaceIndex";
            return Interfaces.FillCollection<Interfaces>(CreateInterface, sql,
                new SqlParameter("@NodeID", nodeID), new SqlParameter("@InterfaceSubType", interfaceSubType));
        }

        public Interfaces GetNodesInterfaces(IEnumerable<int> nodeIDs)
        {
            // The sequence is copied to an array first; duplicate node ids become separate
            // parameters, but IN still returns each row once.
            return GetInterfacesIn("NodeID", nodeIDs.ToArray());
        }

        /// <summary>
        /// The node's interface ids in the order of their captions.
        /// </summary>
        public List<int> GetSortedInterfaceIDs(int nodeID)
        {
            // Ordered by Caption, not by index, so the list order follows the captions' text.
            var ids = new List<int>();
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT InterfaceID FROM Interfaces WITH(NOLOCK) WHERE NodeID=@NodeID ORDER BY Caption"))
            {
                cmd.Parameters.AddWithValue("@NodeID", nodeID);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                        ids.Add(DatabaseFunctions.GetInt32(reader, 0));
                }
            }
            return ids;
        }

        private Interfaces GetInterfacesIn(string column, int[] values)
        {
            // An empty list returns an empty collection without a query, since "IN ()" is not
            // valid SQL.
            if (values.Length == 0)
                return new Interfaces();
            // Each value gets its own parameter. Example: values {5, 9} give "WHERE NodeID IN
            // (@id0,@id1)". SQL Server accepts at most 2100 parameters per command, so longer
            // lists cannot go through in one call.
            SqlParameter[] parameters = values.Select((v, index) => new SqlParameter("@id" + index, v)).ToArray();
            // The column name goes into the text unparameterised; the callers here pass only
            // "InterfaceID" or "NodeID".
            string sql = string.Format("SELECT * FROM Interfaces WITH(NOLOCK) WHERE {0} IN ({1}) ORDER BY NodeID, InterfaceIndex",
                column, string.Join(",", parameters.Select(p => p.ParameterName)));
            return Interfaces.FillCollection<Interfaces>(CreateInterface, sql, parameters);
        }

        private static void AddParameters(SqlCommand cmd, Interface _interface)
        {
            // @InterfaceID is also bound for the INSERT, where it goes unused; UpdateInterface
            // needs it for its WHERE clause.
            cmd.Parameters.AddWithValue("@InterfaceID", _interface.InterfaceID);
            cmd.Parameters.AddWithValue("@NodeID", _interface.NodeID);
            cmd.Parameters.AddWithValue("@InterfaceIndex", _interface.InterfaceIndex);
            // Null strings become DBNull.Value, because a parameter whose Value is null counts as
            // not supplied and the command fails.
            cmd.Parameters.AddWithValue("@InterfaceName", (object)_interface.InterfaceName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Caption", (object)_interface.Caption ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@InterfaceType", _interface.InterfaceType);
            cmd.Parameters.AddWithValue("@InterfaceSubType", _interface.InterfaceSubType);
            cmd.Parameters.AddWithValue("@Status", _interface.Status);
            cmd.Parameters.AddWithValue("@UnManaged", _interface.UnManaged);
            cmd.Parameters.AddWithValue("@PollInterval", _interface.PollInterval);
            cmd.Parameters.AddWithValue("@StatCollection", _interface.StatCollection);
        }

        /// <summary>
        /// Maps one row by column name through DatabaseFunctions; every read method here builds its
        /// Interface objects with it.
        /// </summary>
        private Interface CreateInterface(IDataReader reader)
        {
            return new Interface
            {
                InterfaceID = DatabaseFunctions.GetInt32(reader, "InterfaceID"),
                NodeID = DatabaseFunctions.GetInt32(reader, "NodeID"),
                InterfaceIndex = DatabaseFunctions.GetInt32(reader, "InterfaceIndex"),
                InterfaceName = DatabaseFunctions.GetString(reader, "InterfaceName"),
                Caption = DatabaseFunctions.GetString(reader, "Caption"),
                InterfaceType = DatabaseFunctions.GetInt32(reader, "InterfaceType"),
                InterfaceSubType = DatabaseFunctions.GetInt32(reader, "InterfaceSubType"),
                Status = DatabaseFunctions.GetInt32(reader, "Status"),
                UnManaged = DatabaseFunctions.GetBoolean(reader, "UnManaged"),
                PollInterval = DatabaseFunctions.GetInt32(reader, "PollInterval"),
                StatCollection = DatabaseFunctions.GetInt32(reader, "StatCollection")
            };
        }
    }
}
