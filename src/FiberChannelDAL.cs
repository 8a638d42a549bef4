/*
 * Reads and maintains Fibre Channel and VSAN monitoring data in SQL Server for the NPM business
 * layer. Unity injects two helpers as properties: SqlHelper builds and runs commands, and
 * DatabaseFunctions reads typed column values. Every public method depends on both being set
 * first. Lookup methods run a parameterized SELECT, usually with NOLOCK, and hand each row to a
 * private Create* mapper that matches columns by name. Other methods keep the NPM_Pollers
 * registrations in sync with the node pollers, roll interface traffic and error samples up into
 * per-VSAN detail rows, and return event, member and alert DataTables filtered through
 * Limitation.LimitSQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using Unity;
using System.Data.SqlClient;
using ValteMex.Orion.Core.Common;
using System.Text;
using ValteMex.NPM.Common.Helpers;
using ValteMex.NPM.Common;
using Resources = ValteMex.NPM.Strings.Resources;

namespace ValteMex.NPM.BusinessLayer
{
	/// <summary>
	/// Holds no state besides the two injected helpers, so calls on one instance do not depend on
	/// each other except through database contents.
	/// </summary>
	public class FiberChannelDAL : IFiberChannelDAL
    {
        #region Protected Members & Properties

        /// <summary>
        /// Backing field for the injected SQL helper, which every query and command in the class
        /// goes through.
        /// </summary>
        private ISqlHelper sqlHelper;
        /// <summary>
        /// Unity sets this through property injection when it resolves the class, so instances
        /// created without the container have no helper and fail on first use.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        /// <summary>
        /// Backing field for the typed column reader that all Create* mappers call.
        /// </summary>
        private IDatabaseFunctions databaseFunctions;
        /// <summary>
        /// Also filled by Unity property injection and needed by every mapper.
        /// </summary>
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Syncs NPM_Pollers rows of the FibreChannel technology with the node pollers whose type
        /// matches 'N.FibreChannel.SNMP.%'. With nodeID null it acts on all nodes. With a value
        /// such as 5, both statements get " AND ...NodeID=5" appended, so only that node is
        /// touched.
        /// </summary>
        public void UpdateNPMPollers(int? nodeID) 
        {
            // The delete removes FibreChannel registrations whose node no longer exists (n.NodeID
            // IS NULL) or that have no matching FibreChannel SNMP poller left (p.PollerID IS
            // NULL). It runs before the insert so that the insert sees only the rows that should
            // stay.
            string sql = string.Format(@"
DELETE np FROM NPM_Pollers np 
LEFT JOIN Nodes n ON (n.NodeID=np.NodeID)
LEFT JOIN Pollers p ON (p.NetObjectType='N' AND p.NetObjectID=np.NodeID AND p.PollerType LIKE 'N.FibreChannel.SNMP.%')
WHERE np.Technology=@Technology AND (p.PollerID IS NULL OR n.NodeID IS NULL){0}", 
                nodeID.HasValue?string.Format(" AND np.NodeID={0}", nodeID.Value):string.Empty);

            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                // Enum.GetName yields the constant's name, "FibreChannel", which is the Technology
                // value stored in and matched against NPM_Pollers.
                cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = Enum.GetName(typeof(NPMTechnology), NPMTechnology.FibreChannel);

                SqlHelper.ExecuteNonQuery(cmd);
            }

            // The insert adds a row only for nodes that have a matching poller and no FibreChannel
            // row yet (np.NodeID IS NULL). Rows that already exist keep their State and Created
            // values. State comes from the poller type: Alliance gives 1, Management gives 2,
            // CiscoMDS gives 3, and any other type under the prefix gives -1.
            sql = string.Format(@"
INSERT INTO NPM_Pollers([NodeID], [Technology], [JobID], [Created], [State])
(
	SELECT n.NodeID, @Technology, @JobID, @Created, 
        CASE p.PollerType 
            WHEN 'N.FibreChannel.SNMP.Alliance' THEN @State1 
            WHEN 'N.FibreChannel.SNMP.Management' THEN @State2 
            WHEN 'N.FibreChannel.SNMP.CiscoMDS' THEN @State3 
            ELSE @StateUnknown 
        END AS State
	FROM Nodes n
	INNER JOIN Pollers p ON (p.NetObjectType='N' AND p.NetObjectID=n.NodeID AND p.PollerType LIKE 'N.FibreChannel.SNMP.%')
	LEFT JOIN NPM_Pollers np ON (n.NodeID=np.NodeID AND np.Technology=@Technology)
	WHERE np.NodeID IS NULL{0}
)", nodeID.HasValue ? string.Format(" AND n.NodeID={0}", nodeID.Value) : string.Empty);

            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = Enum.GetName(typeof(NPMTechnology), NPMTechnology.FibreChannel);
                cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = Guid.Empty;
                // Created uses local time, like the other timestamps written by this class.
                cmd.Parameters.Add("@Created", SqlDbType.DateTime).Value = DateTime.Now;
                cmd.Parameters.Add("@State1", SqlDbType.Int).Value = 1;
                cmd.Parameters.Add("@State2", SqlDbType.Int).Value = 2;
                cmd.Parameters.Add("@State3", SqlDbType.Int).Value = 3;
                cmd.Parameters.Add("@StateUnknown", SqlDbType.Int).Value = -1;

                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// All cleanup logic lives in the NPM_FC_DeleteOrphans stored procedure. This method only
        /// runs it.
        /// </summary>
        public void DeleteOrphans() 
        {
            using (SqlCommand cmd = SqlHelper.GetStoredProcCommand("NPM_FC_DeleteOrphans"))
            {
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Returns the unit with the given primary key, or null when no row matches. The loop
        /// returns on the first row, so at most one row is read.
        /// </summary>
        public FCUnit GetFCUnit(long id) 
        {
            string sql = @"SELECT u.* FROM NPM_FCUnits u WITH(NOLOCK) WHERE u.ID=@ID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = id;

            using (var reader = SqlHelper.ExecuteReader(cmd)) 
            {
                while (reader.Read()) 
                {
                    return CreateFCUnit(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up a unit by node and ConnUnitID. A null connUnitID is sent as an empty string, so
        /// it matches only rows whose ConnUnitID is stored as '' and never rows holding NULL. Only
        /// the first matching row is returned, and null comes back when nothing matches.
        /// </summary>
        public FCUnit GetFCUnit(int nodeID, string connUnitID) 
        {
            string sql = @"SELECT u.* FROM NPM_FCUnits u WITH(NOLOCK) WHERE u.NodeID=@NodeID AND u.ConnUnitID=@ConnUnitID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
            cmd.Parameters.Add("@ConnUnitID", SqlDbType.NVarChar, 100).Value = connUnitID ?? String.Empty;

            using (var reader = SqlHelper.ExecuteReader(cmd)) 
            {
                while (reader.Read()) 
                {
                    return CreateFCUnit(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns every unit of the node, or an empty list when there are none.
        /// </summary>
        public List<FCUnit> GetFCUnits(int nodeID) 
        {
            string sql = @"SELECT u.* FROM NPM_FCUnits u WITH(NOLOCK) WHERE u.NodeID=@NodeID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<FCUnit> units = new List<FCUnit>();
            using (var reader = SqlHelper.ExecuteReader(cmd)) 
            {
                while (reader.Read()) 
                {
                    units.Add(CreateFCUnit(reader));
                }
            }
            return units;
        }

        /// <summary>
        /// Maps the current reader row to an FCUnit by column name, so column order does not
        /// matter. Unknown columns are ignored, and properties whose column is absent keep their
        /// FCUnit defaults.
        /// </summary>
        private FCUnit CreateFCUnit(IDataReader reader) 
        {
            FCUnit unit = new FCUnit();

            for (int i = 0; i < reader.FieldCount; i++) 
            {
                string field = reader.GetName(i);
                switch (field) 
                {
                    case "ID": unit.ID = DatabaseFunctions.GetLong(reader, i); break;
                    case "NodeID": unit.NodeID = DatabaseFunctions.GetInt32(reader, i); break;
                    case "ConnUnitID": unit.ConnUnitID = DatabaseFunctions.GetString(reader, i); break;
                    // A NULL Type becomes FCUnitType.Unknown without parsing. Non-null values go
                    // through EnumHelper.TryParse with Unknown as the fallback. State and Status
                    // below follow the same pattern.
                    case "Type": unit.Type = reader.IsDBNull(i) ? FCUnitType.Unknown : EnumHelper.TryParse<FCUnitType>(DatabaseFunctions.GetInt32(reader, i), FCUnitType.Unknown); break;
                    case "Product": unit.Product = DatabaseFunctions.GetString(reader, i); break;
                    case "Name": unit.Name = DatabaseFunctions.GetString(reader, i); break;
                    case "SerialNumber": unit.SerialNumber = DatabaseFunctions.GetString(reader, i); break;
                    case "Ports": unit.Ports = DatabaseFunctions.GetInt32(reader, i); break;
                    case "State": unit.State = reader.IsDBNull(i) ? FCUnitState.Unknown : EnumHelper.TryParse<FCUnitState>(DatabaseFunctions.GetInt32(reader, i), FCUnitState.Unknown); break;
                    case "Status": unit.Status = reader.IsDBNull(i) ? FCUnitStatus.Unknown : EnumHelper.TryParse<FCUnitStatus>(DatabaseFunctions.GetInt32(reader, i), FCUnitStatus.Unknown); break;
                }
            }
            return unit;
        }

        /// <summary>
        /// Finds a port by node and port index. The index alone is not unique, so the query reaches
        /// the node through the unit join. If several units of the node have a port with this
        /// index, only the first row returned is used. Returns null when no row matches.
        /// </summary>
        public FCPort GetFCPort(int nodeID, int index)
        {
            string sql = @"SELECT p.* FROM NPM_FCPorts p WITH(NOLOCK) INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID) WHERE u.NodeID=@NodeID AND p.[Index]=@Index";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
            cmd.Parameters.Add("@Index", SqlDbType.Int).Value = index;

            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateFCPort(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns all ports of one unit, or an empty list.
        /// </summary>
        public List<FCPort> GetFCPorts(long unitID)
        {
            string sql = @"SELECT p.* FROM NPM_FCPorts p WITH(NOLOCK) WHERE p.UnitID=@UnitID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@UnitID", SqlDbType.BigInt).Value = unitID;

            List<FCPort> ports = new List<FCPort>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    ports.Add(CreateFCPort(reader));
                }
            }
            return ports;
        }

        /// <summary>
        /// Returns the ports of every unit on the node, in whatever order the database produces.
        /// </summary>
        public List<FCPort> GetFCPorts(int nodeID)
        {
            string sql = @"SELECT p.* FROM NPM_FCPorts p WITH(NOLOCK) INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID) WHERE u.NodeID=@NodeID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<FCPort> ports = new List<FCPort>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    ports.Add(CreateFCPort(reader));
                }
            }
            return ports;
        }

        /// <summary>
        /// Maps a row to an FCPort by column name, using the same rules as the unit mapper.
        /// </summary>
        private FCPort CreateFCPort(IDataReader reader)
        {
            FCPort port = new FCPort();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string field = reader.GetName(i);
                switch (field)
                {
                    case "UnitID": port.UnitID = DatabaseFunctions.GetLong(reader, i); break;
                    case "Index": port.Index = DatabaseFunctions.GetInt32(reader, i); break;
                    case "WWN": port.WWN = DatabaseFunctions.GetString(reader, i); break;
                    case "Type": port.Type = reader.IsDBNull(i) ? FCPortType.Unknown : EnumHelper.TryParse<FCPortType>(DatabaseFunctions.GetInt32(reader, i), FCPortType.Unknown); break;
                    case "PhysicalNumber": port.PhysicalNumber = DatabaseFunctions.GetInt32(reader, i); break;
                    case "HWState": port.HWState = reader.IsDBNull(i) ? FCPortHWState.Unknown : EnumHelper.TryParse<FCPortHWState>(DatabaseFunctions.GetInt32(reader, i), FCPortHWState.Unknown); break;
                    // VsanID stays nullable so that a NULL column means the port has no VSAN and
                    // is not confused with VSAN 0.
                    case "VsanID": port.VsanID = reader.IsDBNull(i) ? (int?)null : DatabaseFunctions.GetInt32(reader, i); break;
                }
            }
            return port;
        }

        /// <summary>
        /// Returns the sensors of one unit, or an empty list.
        /// </summary>
        public List<FCSensor> GetFCSensors(long unitID)
        {
            string sql = @"SELECT s.* FROM NPM_FCSensors s WITH(NOLOCK) WHERE s.UnitID=@UnitID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@UnitID", SqlDbType.BigInt).Value = unitID;

            List<FCSensor> sensors = new List<FCSensor>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    sensors.Add(CreateFCSensor(reader));
                }
            }
            return sensors;
        }

        /// <summary>
        /// Returns the sensors of all units on the node, found through the unit join.
        /// </summary>
        public List<FCSensor> GetFCSensors(int nodeID)
        {
            string sql = @"SELECT s.* FROM NPM_FCSensors s WITH(NOLOCK) INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=s.UnitID) WHERE u.NodeID=@NodeID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<FCSensor> sensors = new List<FCSensor>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    sensors.Add(CreateFCSensor(reader));
                }
            }
            return sensors;
        }

        /// <summary>
        /// Maps a row to an FCSensor by column name. NULL enum columns become the matching Unknown
        /// value.
        /// </summary>
        private FCSensor CreateFCSensor(IDataReader reader)
        {
            FCSensor sensor = new FCSensor();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string field = reader.GetName(i);
                switch (field)
                {
                    case "UnitID": sensor.UnitID = DatabaseFunctions.GetLong(reader, i); break;
                    case "Index": sensor.Index = DatabaseFunctions.GetInt32(reader, i); break;
                    case "Name": sensor.Name = DatabaseFunctions.GetString(reader, i); break;
                    case "Type": sensor.Type = reader.IsDBNull(i) ? FCSensorType.Unknown : EnumHelper.TryParse<FCSensorType>(DatabaseFunctions.GetInt32(reader, i), FCSensorType.Unknown); break;
                    // The column is named Characteristic in the singular, while the property is
                    // Characteristics. The case label has to match the column name exactly.
                    case "Characteristic": sensor.Characteristics = reader.IsDBNull(i) ? FCSensorCharacteristics.Unknown : EnumHelper.TryParse<FCSensorCharacteristics>(DatabaseFunctions.GetInt32(reader, i), FCSensorCharacteristics.Unknown); break;
                    case "Message": sensor.Message = DatabaseFunctions.GetString(reader, i); break;
                    case "Status": sensor.Status = reader.IsDBNull(i) ? FCSensorStatus.Unknown : EnumHelper.TryParse<FCSensorStatus>(DatabaseFunctions.GetInt32(reader, i), FCSensorStatus.Unknown); break;
                }
            }
            return sensor;
        }

        /// <summary>
        /// Returns the revision entries of one unit, or an empty list.
        /// </summary>
        public List<FCRevision> GetFCRevisions(long unitID)
        {
            string sql = @"SELECT r.* FROM NPM_FCRevisions r WITH(NOLOCK) WHERE r.UnitID=@UnitID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@UnitID", SqlDbType.BigInt).Value = unitID;

            List<FCRevision> revisions = new List<FCRevision>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    revisions.Add(CreateFCRevision(reader));
                }
            }
            return revisions;
        }

        /// <summary>
        /// Returns the revision entries of all units on the node.
        /// </summary>
        public List<FCRevision> GetFCRevisions(int nodeID)
        {
            string sql = @"SELECT r.* FROM NPM_FCRevisions r WITH(NOLOCK) INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=r.UnitID) WHERE u.NodeID=@NodeID";

            var cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<FCRevision> revisions = new List<FCRevision>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    revisions.Add(CreateFCRevision(reader));
                }
            }
            return revisions;
        }

        /// <summary>
        /// Maps a row to an FCRevision by column name. Columns that are absent leave the defaults.
        /// </summary>
        private FCRevision CreateFCRevision(IDataReader reader)
        {
            FCRevision revision = new FCRevision();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string field = reader.GetName(i);
                switch (field)
                {
                    case "UnitID": revision.UnitID = DatabaseFunctions.GetLong(reader, i); break;
                    case "Index": revision.Index = DatabaseFunctions.GetInt32(reader, i); break;
                    case "RevisionID": revision.RevisionID = DatabaseFunctions.GetString(reader, i); break;
                    case "RevisionDescription": revision.RevisionDescription = DatabaseFunctions.GetString(reader, i); break;
                }
            }
            return revision;
        }

        /// <summary>
        /// Returns up to maxRecords unacknowledged interface events that fall between fromDate and
        /// toDate, with both ends included. Each event is reached from a VSAN through its ports and
        /// units to the interface whose node and InterfaceIndex match the port's node and Index. A
        /// negative netObjectID drops the VSAN filter. Because the results are ordered by EventID
        /// descending, TOP keeps the newest event IDs.
        /// </summary>
        public DataTable GetVSANEvents(int netObjectID, int maxRecords, DateTime fromDate, DateTime toDate, List<int> limitationIDs)
        {
            DataTable result = null;

            StringBuilder queryBuilder = new StringBuilder();

            // The command starts with empty text. Parameters are added while the query is built,
            // and the text is set only after the query has gone through Limitation.LimitSQL.
            using (SqlCommand cmd = SqlHelper.GetTextCommand(string.Empty))
            {
                // ISNULL turns a missing EventTypes.BackColor into 0. LinkNodeID carries the node
                // that owns the interface.
                queryBuilder.Append(@"
SELECT TOP (@maxRecords) NetObjectType, NetObjectID, NetObjectID2, EventID, Acknowledged, EventTime, Events.EventType as EventType, Message, ISNULL(EventTypes.BackColor, 0) as BackColor, Nodes.NodeID as LinkNodeID
FROM NPM_VSANs v WITH(NOLOCK) 
INNER JOIN NPM_FCPorts p WITH(NOLOCK) ON (p.VsanID=v.ID)
INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID)
INNER JOIN Interfaces WITH(NOLOCK) ON (Interfaces.NodeID=u.NodeID AND Interfaces.InterfaceIndex=p.[Index])
INNER JOIN Nodes WITH(NOLOCK) ON (Nodes.NodeID=u.NodeID)
INNER JOIN Events WITH(NOLOCK) ON (Events.NetObjectType LIKE 'I' AND Events.NetObjectID=Interfaces.InterfaceID)
INNER JOIN EventTypes WITH(NOLOCK) ON (EventTypes.EventType = Events.EventType)
WHERE Events.Acknowledged='false'");

                cmd.Parameters.Add(new SqlParameter("@maxRecords", maxRecords));

                // For example, netObjectID 12 adds "AND v.ID=@vsanID" with the value 12, while -1
                // returns events from every VSAN.
                if (netObjectID >= 0)
                {
                    queryBuilder.Append(" AND v.ID=@vsanID");
                    cmd.Parameters.Add(new SqlParameter("@vsanID", netObjectID));
                }

                queryBuilder.Append(" AND Events.EventTime >= @fromDate AND Events.EventTime <= @toDate");
                cmd.Parameters.Add(new SqlParameter("@fromDate", fromDate));
                cmd.Parameters.Add(new SqlParameter("@toDate", toDate));

                queryBuilder.Append(" ORDER BY EventID DESC");

                string query = queryBuilder.ToString();
                // The query is passed through Limitation.LimitSQL with the caller's limitation
                // IDs, and the returned text is what runs.
                query = Limitation.LimitSQL(query, limitationIDs);
                cmd.CommandText = query;

                result = SqlHelper.ExecuteDataTable(cmd);
            }

            // Callers can find the table under the name "EventsTable". ExecuteDataTable must
            // return a table, or this line fails.
            result.TableName = "EventsTable";

            return result;
        }

        /// <summary>
        /// Uses the same joins and filters as GetVSANEvents, but with no row limit. It counts
        /// unacknowledged events per event type, type name, network node and color, ordered by
        /// event type. For example, three link-down events from one node give a single row with
        /// Total 3.
        /// </summary>
        public DataTable GetVSANEventsSummaryTable(int netObjectID, DateTime fromDate, DateTime toDate, List<int> limitationIDs)
        {
            DataTable result = null;

            using (SqlCommand cmd = SqlHelper.GetTextCommand(string.Empty))
            {
                StringBuilder queryBuilder = new StringBuilder(@"
SELECT Events.EventType as EventType, EventTypes.Name as Name, Events.NetworkNode as NetworkNode, EventTypes.BackColor as BackColor, Count(Events.EventType) as Total  
FROM NPM_VSANs v WITH(NOLOCK) 
INNER JOIN NPM_FCPorts p WITH(NOLOCK) ON (p.VsanID=v.ID)
INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID)
INNER JOIN Interfaces WITH(NOLOCK) ON (Interfaces.NodeID=u.NodeID AND Interfaces.InterfaceIndex=p.[Index])
INNER JOIN Nodes WITH(NOLOCK) ON (Nodes.NodeID=u.NodeID)
INNER JOIN Events WITH(NOLOCK) ON (Events.NetObjectType LIKE 'I' AND Events.NetObjectID=Interfaces.InterfaceID)
INNER JOIN EventTypes WITH(NOLOCK) ON (EventTypes.EventType = Events.EventType)
WHERE Events.Acknowledged='false'");

                // A negative netObjectID counts events across all VSANs.
                if (netObjectID >= 0)
                {
                    queryBuilder.Append(" AND v.ID=@vsanID");
                    cmd.Parameters.Add(new SqlParameter("@vsanID", netObjectID));
                }

                queryBuilder.Append(" AND Events.EventTime >= @fromDate AND Events.EventTime <= @toDate");
                cmd.Parameters.Add(new SqlParameter("@fromDate", fromDate));
                cmd.Parameters.Add(new SqlParameter("@toDate", toDate));

                // Every non-aggregated column in the SELECT appears in the GROUP BY, which SQL
                // Server requires for the Count to be valid.
                queryBuilder.Append(" GROUP BY Events.EventType, EventTypes.Name, Events.NetworkNode, EventTypes.BackColor ORDER BY Events.EventType");

                string query = queryBuilder.ToString();
                query = Limitation.LimitSQL(query, limitationIDs);

                cmd.CommandText = query;

                result = SqlHelper.ExecuteDataTable(cmd);
            }

            // The table is named "EventsSummaryTable" for callers.
            result.TableName = "EventsSummaryTable";

            return result;
        }

        /// <summary>
        /// Lists the node and interface of each port in the VSAN, along with their status and LED
        /// columns and the port's physical number. The rows are ordered by node and then interface.
        /// Ports with no matching interface row are dropped by the inner join.
        /// </summary>
        public DataTable GetVSANMembers(int vsanID, List<int> limitationIDs)
        {
            string sql = @"
SELECT Nodes.NodeID, Nodes.Caption as NodeName, Nodes.[Status] as NodeStatus, Nodes.GroupStatus as NodeLED, Interfaces.InterfaceID, Interfaces.Caption as InterfaceName, Interfaces.[Status] as InterfaceStatus, Interfaces.StatusLED as InterfaceLED, Interfaces.InterfaceIcon, p.PhysicalNumber
FROM NPM_FCPorts p WITH(NOLOCK) 
INNER JOIN NPM_VSANs v WITH(NOLOCK) ON (p.VsanID=v.ID)
INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID)
INNER JOIN Interfaces WITH(NOLOCK) ON (Interfaces.NodeID=u.NodeID AND Interfaces.InterfaceIndex=p.[Index])
INNER JOIN Nodes WITH(NOLOCK) ON (Nodes.NodeID=u.NodeID)
WHERE v.ID=@ID
ORDER BY Nodes.NodeID, Interfaces.InterfaceID";

            DataTable result;

            // Limitation.LimitSQL is applied to the fixed query before the command is created, and
            // the @ID parameter is added afterward.
            using (SqlCommand cmd = SqlHelper.GetTextCommand(Limitation.LimitSQL(sql, limitationIDs)))
            {
                cmd.Parameters.Add("@ID", SqlDbType.Int).Value = vsanID;
                result = SqlHelper.ExecuteDataTable(cmd);
            }

            // The table is named "VSANMembers" for callers.
            result.TableName = "VSANMembers";

            return result;
        }

        /// <summary>
        /// Returns the newest timestamp stored in the VSAN traffic detail table, or
        /// DateTime.MinValue when the scalar comes back null, for example on an empty table.
        /// </summary>
        private DateTime GetVSANsTrafficLastPollTime() 
        {
            string sql = @"SELECT TOP(1) [DateTime] FROM NPM_VSANs_Traffic_Detail ORDER BY [DateTime] DESC";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            object result = SqlHelper.ExecuteScalar(cmd);

            if (result != null) 
            {
                return Convert.ToDateTime(result);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Works like the traffic version, but reads the newest timestamp from the VSAN error
        /// detail table.
        /// </summary>
        private DateTime GetVSANsErrorsLastPollTime()
        {
            string sql = @"SELECT TOP(1) [DateTime] FROM NPM_VSANs_Errors_Detail ORDER BY [DateTime] DESC";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            object result = SqlHelper.ExecuteScalar(cmd);

            if (result != null) 
            {
                return Convert.ToDateTime(result);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Adds one traffic row per VSAN, stamped with the current time. Each run reads interface
        /// samples newer than the later of two times: the last stored VSAN row, or now minus
        /// Settings.CheckVSANsInterfacesTimer. Because each run stores currentDatetime, the next
        /// run starts from it, and samples are not counted twice.
        /// </summary>
        public void CollectVSANsTrafficStatistics()
        {
            var currentDatetime = DateTime.Now;
            DateTime lastPoll = GetVSANsTrafficLastPollTime();
            // The timer is a TimeSpan. For example, with a 10 minute timer at 12:00, firstPoll is
            // 11:50. A last stored row at 11:55 moves the window start to 11:55. An empty table
            // (MinValue) leaves it at 11:50.
            DateTime firstPoll = currentDatetime - Settings.CheckVSANsInterfacesTimer;

            #region sql

            // The inner query averages the bps samples and sums the byte and packet counters for
            // each interface of a VSAN. The outer query then sums those values over the VSAN's
            // interfaces. For example, interface A with samples of 100 and 300 bps averages 200,
            // and interface B with 50 bps brings the VSAN total to 250. VSANs with no new samples
            // get no row.
            string sql = @"
INSERT INTO NPM_VSANs_Traffic_Detail(ID, [DateTime], In_Averagebps, Out_Averagebps, In_TotalBytes, Out_TotalBytes, In_TotalPkts, Out_TotalPkts)
SELECT 
	v.ID,
	@currentPoll,
	SUM(t.In_Averagebps) AS In_Averagebps,
	SUM(t.Out_Averagebps) AS Out_Averagebps,
	SUM(t.In_TotalBytes) AS In_TotalBytes,
	SUM(t.Out_TotalBytes) AS Out_TotalBytes,
	SUM(t.In_TotalPkts) AS In_TotalPkts,
	SUM(t.Out_TotalPkts) AS Out_TotalPkts
	
FROM NPM_VSANs v WITH(NOLOCK)
INNER JOIN 
(
	SELECT 
		v.ID,
		t.InterfaceID, 
		AVG(t.In_Averagebps) AS In_Averagebps, 
		AVG(t.Out_Averagebps) AS Out_Averagebps, 
		SUM(t.In_TotalBytes) AS In_TotalBytes, 
		SUM(t.Out_TotalBytes) AS Out_TotalBytes,
		SUM(t.In_TotalPkts) AS In_TotalPkts,
		SUM(t.Out_TotalPkts) AS Out_TotalPkts
	FROM NPM_FCPorts p WITH(NOLOCK)
	INNER JOIN NPM_VSANs v  WITH(NOLOCK) ON (p.VsanID=v.ID)
	INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (p.UnitID=u.ID)
	INNER JOIN Interfaces i WITH(NOLOCK) ON (i.NodeID=u.NodeID AND i.InterfaceIndex=p.[Index])
	INNER JOIN InterfaceTraffic_Detail t ON (t.InterfaceID=i.InterfaceID)
	WHERE t.[DateTime]>@lastPoll
	GROUP BY v.ID, t.InterfaceID
) AS t ON (v.ID=t.ID)
GROUP BY v.ID";

            #endregion

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            // The strict > comparison in the SQL, together with the later of the two bounds, keeps
            // samples at the window start from being counted again.
            cmd.Parameters.Add("@lastPoll", SqlDbType.DateTime).Value = lastPoll > firstPoll ? lastPoll : firstPoll;
            cmd.Parameters.Add("@currentPoll", SqlDbType.DateTime).Value = currentDatetime;

            SqlHelper.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Rolls up interface discards and errors into per-VSAN rows, using the same window rules
        /// as CollectVSANsTrafficStatistics. The counters are summed at both levels, with no
        /// averaging.
        /// </summary>
        public void CollectVSANsErrorStatistics()
        {
            var currentDatetime = DateTime.Now;
            DateTime lastPoll = GetVSANsErrorsLastPollTime();
            DateTime firstPoll = currentDatetime - Settings.CheckVSANsInterfacesTimer;

            #region sql

            // Error samples are matched on both NodeID and InterfaceID of the port's interface,
            // while the traffic query matches on InterfaceID alone.
            string sql = @"
INSERT INTO NPM_VSANs_Errors_Detail(ID, [DateTime], In_Discards, Out_Discards, In_Errors, Out_Errors)
SELECT 
	v.ID,
	@currentPoll,
	SUM(t.In_Discards) AS In_Discards,
	SUM(t.Out_Discards) AS Out_Discards,
	SUM(t.In_Errors) AS In_Errors,
	SUM(t.Out_Errors) AS Out_Errors
	
FROM NPM_VSANs v WITH(NOLOCK) 
INNER JOIN 
(
	SELECT 
		v.ID,
		t.InterfaceID, 
		SUM(t.In_Discards) AS In_Discards, 
		SUM(t.Out_Discards) AS Out_Discards,
		SUM(t.In_Errors) AS In_Errors,
		SUM(t.Out_Errors) AS Out_Errors
	FROM NPM_FCPorts p WITH(NOLOCK)  
	INNER JOIN NPM_VSANs v WITH(NOLOCK) ON (p.VsanID=v.ID)
	INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (p.UnitID=u.ID)
	INNER JOIN Interfaces i WITH(NOLOCK) ON (i.NodeID=u.NodeID AND i.InterfaceIndex=p.[Index])
	INNER JOIN InterfaceErrors_Detail t WITH(NOLOCK) ON (t.NodeID=u.NodeID AND t.InterfaceID=i.InterfaceID)
	WHERE t.[DateTime]>@lastPoll
	GROUP BY v.ID, t.InterfaceID
) AS t ON (v.ID=t.ID)
GROUP BY v.ID";

            #endregion

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@lastPoll", SqlDbType.DateTime).Value = lastPoll > firstPoll ? lastPoll : firstPoll;
            cmd.Parameters.Add("@currentPoll", SqlDbType.DateTime).Value = currentDatetime;

            SqlHelper.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Returns the VSAN with the given ID, or null when it does not exist. Only the first row
        /// is read.
        /// </summary>
        public VSAN GetVSAN(int vsanID) 
        {
            string sql = @"SELECT * FROM NPM_VSANs WITH(NOLOCK) WHERE ID=@ID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ID", SqlDbType.Int).Value = vsanID;

            using (var reader = SqlHelper.ExecuteReader(cmd)) 
            {
                while (reader.Read()) 
                {
                    return CreateVSAN(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns all VSANs, whether or not any port references them.
        /// </summary>
        public List<VSAN> GetVSANs()
        {
            string sql = @"SELECT * FROM NPM_VSANs WITH(NOLOCK) ";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);

            List<VSAN> vsans = new List<VSAN>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    vsans.Add(CreateVSAN(reader));
                }
            }
            return vsans;
        }

        /// <summary>
        /// Returns the VSANs used by any port of the node. DISTINCT is needed because a VSAN
        /// usually covers several ports, and each port would otherwise add a copy.
        /// </summary>
        public List<VSAN> GetVSANs(int nodeID) 
        {
            string sql = @"
SELECT DISTINCT v.* FROM NPM_FCPorts p WITH(NOLOCK) 
INNER JOIN NPM_FCUnits u WITH(NOLOCK) ON (u.ID=p.UnitID)
INNER JOIN NPM_VSANs v WITH(NOLOCK) ON (p.VsanID=v.ID) 
WHERE u.NodeID=@NodeID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<VSAN> vsans = new List<VSAN>();
            using (var reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    vsans.Add(CreateVSAN(reader));
                }
            }
            return vsans;
        }

        /// <summary>
        /// Maps a row to a VSAN by column name. Unlike FC units, VSAN IDs are read as 32-bit
        /// integers.
        /// </summary>
        private VSAN CreateVSAN(IDataReader reader) 
        {
            VSAN vsan = new VSAN();

            for (int i = 0; i < reader.FieldCount; i++) 
            {
                string field = reader.GetName(i);
                switch (field) 
                {
                    case "ID": vsan.ID = DatabaseFunctions.GetInt32(reader, i); break;
                    case "Name": vsan.Name = DatabaseFunctions.GetString(reader, i); break;
                    case "MediaType": vsan.MediaType = reader.IsDBNull(i) ? VsanMediaType.Unknown : EnumHelper.TryParse<VsanMediaType>(DatabaseFunctions.GetInt32(reader, i), VsanMediaType.Unknown); break;
                    case "AdminState": vsan.AdminState = reader.IsDBNull(i) ? VsanAdminState.Unknown : EnumHelper.TryParse<VsanAdminState>(DatabaseFunctions.GetInt32(reader, i), VsanAdminState.Unknown); break;
                    case "LoadBalancingType": vsan.LoadBalancingType = reader.IsDBNull(i) ? VsanLoadBalancingType.Unknown : EnumHelper.TryParse<VsanLoadBalancingType>(DatabaseFunctions.GetInt32(reader, i), VsanLoadBalancingType.Unknown); break;
                    case "OperationalState": vsan.OperationalState = reader.IsDBNull(i) ? VsanOperationalState.Unknown : EnumHelper.TryParse<VsanOperationalState>(DatabaseFunctions.GetInt32(reader, i), VsanOperationalState.Unknown); break;
                    case "InteroperabilityValue": vsan.InteroperabilityValue = DatabaseFunctions.GetInt32(reader, i); break;
                }
            }
            return vsan;
        }

        /// <summary>
        /// Returns the active VSAN alerts (AlertStatus.State=2). Acknowledged alerts are included
        /// only when showAcknowledgedAlerts is true. A null vsanID returns alerts for all VSANs.
        /// </summary>
        public DataTable GetActiveVSANAlertsTable(int? vsanID, bool showAcknowledgedAlerts)
        {
            string onlyUnAcknowledged = showAcknowledgedAlerts ? String.Empty : "AND AlertStatus.Acknowledged = 0";

            var query = new StringBuilder();

            // Limitation.LimitSQL runs on the base text while it still contains the {0}
            // placeholder. AppendFormat then fills that placeholder with the acknowledgement
            // filter or an empty string. The resource text is embedded as an N'' literal, with its
            // single quotes doubled so that the literal stays closed.
            query.AppendFormat(Limitation.LimitSQL(@"
SELECT TriggerTimeStamp as AlertTime, AlertStatus.ObjectType as ObjectType, AlertStatus.ActiveObject as ObjectID, 
	ObjectName, N'" + Resources.NPMSQLDATA_TM0_1.Replace("'", "''") + @"' as MonitoredProperty, AlertName as EventMessage, CAST(NULL AS VARCHAR) as CurrentValue
FROM AlertStatus WITH(NOLOCK) 
INNER JOIN AlertDefinitions WITH(NOLOCK) ON AlertStatus.AlertDefID = AlertDefinitions.AlertDefID AND AlertStatus.ObjectType='VSAN' 
INNER JOIN NPM_VSANs vsan WITH(NOLOCK) ON AlertStatus.ActiveObject=vsan.ID
WHERE AlertStatus.State=2 {0} "), onlyUnAcknowledged);

            if (vsanID.HasValue)
            {
                // The VSAN filter is added after Limitation.LimitSQL has run, and its ID is
                // written into the text instead of being passed as a parameter.
                query.AppendFormat("AND vsan.ID={0} ", vsanID.Value);
            }
            // MonitoredProperty holds the same resource text on every row, so the rows end up
            // sorted by AlertTime, newest first.
            query.Append(@"ORDER BY MonitoredProperty, AlertTime Desc");

            DataTable dataTable = null;
            using (var cmd = SqlHelper.GetTextCommand(query.ToString()))
            {
                dataTable = SqlHelper.ExecuteDataTable(cmd);
            }

            // The table is named "advancedAlerts" for callers.
            dataTable.TableName = "advancedAlerts";

            return dataTable;
        }
        #endregion
    }
}
