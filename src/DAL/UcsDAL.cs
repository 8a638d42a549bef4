/*
 * Reads Cisco UCS inventory (blades, chassis, fabrics, events, fans, power supplies and managers)
 * from the NPM_UCS* tables, and writes UCS manager rows together with their stored credentials.
 * Each public getter builds a parameterized text command through SqlHelper, reads the rows, and
 * turns each row into a model with a matching internal Create* method. Those methods map columns
 * by name, so they work with any column set a query returns. The four dependency properties must
 * be injected before any method runs, because every query, column read, setting lookup and
 * credential call goes through them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Unity;
using ValteMex.Logging;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.SharedCredentials;
using ValteMex.Orion.Core.SharedCredentials.Credentials;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class UcsDAL : IUcsDAL
    {
        /// <summary>
        /// Key passed to SettingsDAL.Get; the stored value is read as seconds per node, not as a
        /// total.
        /// </summary>
        private const string UCS_TIMEOUT_SETTING_ID = "SWNetPerfMon-Settings-UCS API Timeout";
        /// <summary>
        /// Fallback total timeout used when the setting cannot be read or converted; unlike the
        /// setting, it is not multiplied by the node count.
        /// </summary>
        private const int UCS_DEFAULT_TIMEOUT_SECS = 240;
        /// <summary>
        /// Owner name passed to every CredentialManager call, so manager credentials are looked up,
        /// updated and added under the same owner.
        /// </summary>
        private const string CredentialOwner = "NPM";

        /// <summary>
        /// Receives the setting fallback message and the ParentType cast failures; those failures
        /// are logged and the row is still returned.
        /// </summary>
        private readonly ValteMex.Logging.Log log = new ValteMex.Logging.Log();
        
        private ISqlHelper sqlHelper;
        private IDatabaseFunctions databaseFunctions;
        private ICredentialManager credentialManager;
        private ISettingsDAL settingsDAL;

        /// <summary>
        /// Unity fills these properties by property injection after construction; the methods read
        /// the properties, so calling a method before injection ends in a null reference.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }

        [Dependency]
        public ICredentialManager CredentialManager 
        {
            get { return credentialManager; }
            set { credentialManager = value; }
        }
            
        [Dependency]
        public ISettingsDAL SettingsDAL
        {
            get { return settingsDAL; }
            set { settingsDAL = value; }
        }

        #region IUcsDAL Members

        /// <summary>
        /// Returns nodeCount times the per-node setting, e.g. 3 nodes with a setting of 60 give
        /// 180. Any exception from the lookup or the conversion is caught, logged, and answered
        /// with 240 regardless of nodeCount. No exception from the multiplication is relied on.
        /// </summary>
        public int GetUcsApiTimeout(int nodeCount)
        {
            try
            {
                int timeoutPerNode = Convert.ToInt32(SettingsDAL.Get(UCS_TIMEOUT_SETTING_ID));
                return nodeCount * timeoutPerNode;
            }
            catch
            {
                log.Error(string.Format("Unable to obtain UCS timeout setting, using default value of {0} seconds",
                                        UCS_DEFAULT_TIMEOUT_SECS));
                return UCS_DEFAULT_TIMEOUT_SECS;
            }
        }

        /// <summary>
        /// Returns the blade whose ID matches, or null when no row exists.
        /// </summary>
        public UCSBlade GetUCSBlade(long objectID)
        {
            const string sql = @"SELECT b.* FROM NPM_UCSBlades b WITH(NOLOCK) WHERE b.ID=@ObjectID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ObjectID", SqlDbType.BigInt).Value = objectID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                // The loop body returns on the first row, so it acts as an "if": at most one row
                // is read. The using block still disposes the reader on that early return.
                while (reader.Read())
                {
                    return CreateUcsBlade(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the blades under one parent sorted by Name; an unknown parent yields an empty
        /// list, never null.
        /// </summary>
        public IList<UCSBlade> GetUCSBlades(long parentID)
        {
            List<UCSBlade> result = new List<UCSBlade>();

            const string sql = @"SELECT b.* FROM NPM_UCSBlades b WITH(NOLOCK) WHERE b.ParentID=@ParentID ORDER BY Name ASC";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ParentID", SqlDbType.BigInt).Value = parentID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsBlade(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Copies each column whose name matches a case into the blade and skips any other column.
        /// A column the query did not return leaves its property at the model's default. NodeID is
        /// read as a nullable int, so a blade with no node keeps null rather than failing.
        /// </summary>
        internal UCSBlade CreateUcsBlade(IDataReader reader)
        {
            UCSBlade result = new UCSBlade();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "ID":
                        result.ID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "ParentID":
                        result.ParentID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "NodeID":
                        result.NodeID = DatabaseFunctions.GetNullableInt32(reader, i);
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Model":
                        result.Model = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Status":
                        result.Status = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "IPAddress":
                        result.IPAddress = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Loads every chassis row with no filter and no ORDER BY, so the database decides the
        /// order.
        /// </summary>
        public IList<UCSChassis> GetAllUCSChassis()
        {
            var result = new List<UCSChassis>();

            const string sql = @"SELECT * FROM NPM_UCSChassis WITH(NOLOCK) ";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsChassis(reader));
                }
            }

            return result;            
        }

        /// <summary>
        /// Same single-row pattern as GetUCSBlade: the first matching chassis, or null.
        /// </summary>
        public UCSChassis GetUCSChassis(long objectID)
        {
            const string sql = @"SELECT c.* FROM NPM_UCSChassis c WITH(NOLOCK) WHERE c.ID=@ObjectID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ObjectID", SqlDbType.BigInt).Value = objectID;

            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsChassis(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns one flat row linking a chassis to its fabric (chassis ParentID to fabric ID) and
        /// to that fabric's manager (fabric HostNodeID to manager NodeID).
        /// </summary>
        public DataTable GetUCSChassisNetObjectInfo(long chassisID)
        {
            // Both joins are INNER, so a chassis with no matching fabric, or a fabric with no
            // manager, yields a table with no rows rather than partial data.
            const string sql = @"
SELECT ch.ID as ChassisID, ch.Name as ChassisName, f.ID as FabricID, f.Name as FabricName, m.NodeID as ManagerNodeID, m.Name as ManagerName FROM NPM_UCSChassis ch WITH(NOLOCK) 
INNER JOIN NPM_UCSFabrics f WITH(NOLOCK) ON (f.ID=ch.ParentID)
INNER JOIN NPM_UCSManagers m WITH(NOLOCK) ON (m.NodeID=f.HostNodeID)
WHERE ch.ID=@ID";
            DataTable result = null;

            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = chassisID;
                result = SqlHelper.ExecuteDataTable(cmd);
            }

            // Callers can find this table by the name ChassisInfo, for example when it is added to
            // a DataSet.
            result.TableName = "ChassisInfo";

            return result;
        }

        /// <summary>
        /// Unlike the blade list, this query has no ORDER BY, so chassis come back in whatever
        /// order the database returns them.
        /// </summary>
        public IList<UCSChassis> GetUCSChassisOfParent(long parentID)
        {
            List<UCSChassis> result = new List<UCSChassis>();

            const string sql = @"SELECT c.* FROM NPM_UCSChassis c WITH(NOLOCK) WHERE c.ParentID=@ParentID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ParentID", SqlDbType.BigInt).Value = parentID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsChassis(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Maps by column name like CreateUcsBlade; chassis carry no NodeID or IPAddress, so those
        /// column names are not handled here.
        /// </summary>
        internal UCSChassis CreateUcsChassis(IDataReader reader)
        {
            UCSChassis result = new UCSChassis();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "ID":
                        result.ID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "ParentID":
                        result.ParentID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Model":
                        result.Model = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Status":
                        result.Status = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up a fabric by its own row ID. Overload resolution picks this version only for a
        /// long argument; an int argument selects the NodeID overload below.
        /// </summary>
        public UCSFabric GetUCSFabric(long objectID)
        {
            const string sql = @"SELECT f.* FROM NPM_UCSFabrics f WITH(NOLOCK) WHERE f.ID=@ObjectID";
            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ObjectID", SqlDbType.BigInt).Value = objectID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsFabric(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up by the fabric's NodeID column, not its row ID. A caller holding a fabric ID in
        /// an int variable reaches this overload, and the wrong column is searched.
        /// </summary>
        public UCSFabric GetUCSFabric(int nodeID)
        {
            const string sql = @"SELECT f.* FROM NPM_UCSFabrics f WITH(NOLOCK) WHERE f.NodeID=@NodeID";
            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsFabric(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every fabric whose HostNodeID is the given node; no ordering is applied.
        /// </summary>
        public IList<UCSFabric> GetUCSFabrics(int hostNodeID)
        {
            var result = new List<UCSFabric>();

            const string sql = @"SELECT f.* FROM NPM_UCSFabrics f WITH(NOLOCK) WHERE f.HostNodeID=@HostNodeID";
            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@HostNodeID", SqlDbType.Int).Value = hostNodeID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsFabric(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// HostNodeID is read as a non-nullable int while NodeID stays nullable, so a fabric always
        /// has a host node but may have no node of its own.
        /// </summary>
        internal UCSFabric CreateUcsFabric(IDataReader reader)
        {
            UCSFabric result = new UCSFabric();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "ID":
                        result.ID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "HostNodeID":
                        result.HostNodeID = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "NodeID":
                        result.NodeID = DatabaseFunctions.GetNullableInt32(reader, i);
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Model":
                        result.Model = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Status":
                        result.Status = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "IPAddress":
                        result.IPAddress = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up by the EventID column; returns null when no event matches.
        /// </summary>
        public UCSEvent GetUCSEvent(long eventID)
        {
            const string sql = @"SELECT e.* FROM NPM_UCSEvents e WITH(NOLOCK) WHERE e.EventID=@EventID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@EventID", SqlDbType.BigInt).Value = eventID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsEvent(reader);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Returns every event for the host node, unordered; an unknown node gives an empty list.
        /// </summary>
        public IList<UCSEvent> GetUCSEvents(int hostNodeID)
        {
            const string sql = @"SELECT e.* FROM NPM_UCSEvents e WITH(NOLOCK) WHERE e.HostNodeID=@HostNodeID";
            List<UCSEvent> result = new List<UCSEvent>();

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@HostNodeID", SqlDbType.Int).Value = hostNodeID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsEvent(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Narrows the host's events to those whose RelatedDn equals relatedDn exactly.
        /// </summary>
        public IList<UCSEvent> GetUCSEvents(int hostNodeID, string relatedDn)
        {
            const string sql = @"SELECT e.* FROM NPM_UCSEvents e WITH(NOLOCK) WHERE e.HostNodeID=@HostNodeID and e.RelatedDn=@RelatedDn";
            List<UCSEvent> result = new List<UCSEvent>();

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@HostNodeID", SqlDbType.Int).Value = hostNodeID;
            // The parameter is declared as NVarChar with size 2046 and compared with plain
            // equality.
            cmd.Parameters.Add("@RelatedDn", SqlDbType.NVarChar, 2046).Value = relatedDn;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsEvent(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// TOP cannot take a parameter in this form, so the count is formatted into the SQL text.
        /// Rows are ordered by Created descending: the newest event comes first, and at most
        /// lastXXEvents rows are returned.
        /// </summary>
        public IList<UCSEvent> GetLastXXUCSEvents(int hostNodeID, int lastXXEvents)
        {
            string sql = string.Format(@"SELECT TOP {0} e.* FROM NPM_UCSEvents e WITH(NOLOCK) WHERE e.HostNodeID=@HostNodeID ORDER BY e.Created DESC", lastXXEvents);
            List<UCSEvent> result = new List<UCSEvent>();

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@HostNodeID", SqlDbType.Int).Value = hostNodeID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsEvent(reader));
                }
            }

            return result;
        }


        /// <summary>
        /// Maps event columns by name; Created is read as a DateTime and Severity is kept as text.
        /// </summary>
        internal UCSEvent CreateUcsEvent(IDataReader reader)
        {
            UCSEvent result = new UCSEvent();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "EventID":
                        result.EventID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "HostNodeID":
                        result.HostNodeID = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "RelatedDn":
                        result.RelatedDn = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Description":
                        result.Description = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Created":
                        result.Created = DatabaseFunctions.GetDateTime(reader, i);
                        break;
                    case "Severity":
                        result.Severity = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the fan with this ID, or null when none is stored.
        /// </summary>
        public UCSFan GetUCSFan(long fanID)
        {
            const string sql = @"SELECT f.* FROM NPM_UCSFans f WITH(NOLOCK) WHERE f.ID=@FanID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@FanID", SqlDbType.BigInt).Value = fanID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsFan(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Casts the enum to its int value and delegates, so both overloads run the same query.
        /// </summary>
        public IList<UCSFan> GetUCSFans(long parentID, UcsParentType parentType)
        {
            return GetUCSFans(parentID, (int) parentType);
        }

        /// <summary>
        /// A fan belongs to a parent identified by both ParentID and ParentType, so the same
        /// ParentID under two types gives two separate sets. Results are sorted by Module, then by
        /// Name within a module.
        /// </summary>
        public IList<UCSFan> GetUCSFans(long parentID, int parentType)
        {
            const string sql = @"SELECT f.* FROM NPM_UCSFans f WITH(NOLOCK) WHERE f.ParentID=@ParentID AND f.ParentType=@ParentType ORDER BY Module ASC, Name ASC";
            List<UCSFan> result = new List<UCSFan>();

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ParentID", SqlDbType.BigInt).Value = parentID;
            cmd.Parameters.Add("@ParentType", SqlDbType.Int).Value = parentType;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsFan(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Maps fan columns by name; ParentType gets extra checking because the stored int may not
        /// match any enum member.
        /// </summary>
        internal UCSFan CreateUcsFan(IDataReader reader)
        {
            UCSFan result = new UCSFan();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "ID":
                        result.ID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "ParentID":
                        result.ParentID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    // A value that is not a UcsParentType, or one that cannot be read, throws
                    // InvalidCastException; then the parent type falls back to Other and the row is
                    // still returned.
                    case "ParentType":
                        try
                        {
                            result.ParentType = (UcsParentType) DatabaseFunctions.GetInt32(reader, i);
                            // A cast from int to an enum accepts any number, so without this check
                            // an undefined value would be kept silently. The explicit throw sends
                            // it into the same catch that handles read failures.
                            if (!Enum.IsDefined(typeof(UcsParentType), result.ParentType))
                                throw new InvalidCastException("Not a UcsParentType: " + (int)result.ParentType);
                        }
                        catch (InvalidCastException ex)
                        {
                            log.Error("Cannot cast db field to UcsParentType", ex);
                            result.ParentType = UcsParentType.Other;
                        }
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Status":
                        result.Status = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Power":
                        result.Power = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Module":
                        result.Module = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "Model":
                        result.Model = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a manager without the credential columns, so UserName and Password stay unset.
        /// </summary>
        public UCSManager GetUCSManager(int nodeID)
        {
            return GetUCSManager(nodeID, false);
        }

        /// <summary>
        /// With getSensitiveData false, only NodeID, Port, Name, SystemUpTime and Mode are
        /// selected. CreateUcsManager then never sees CredentialID, so no credential lookup
        /// happens, and UseSSL keeps the model's default. With true, every column is selected,
        /// which brings in CredentialID and UseSSL.
        /// </summary>
        public UCSManager GetUCSManager(int nodeID, bool getSensitiveData)
        {
            string sql;
            if (getSensitiveData)
            {
                sql = @"SELECT m.* FROM NPM_UCSManagers m WITH(NOLOCK) WHERE m.NodeID=@NodeID";
            }
            else
            {
                sql =
                    @"SELECT m.NodeID, m.Port, m.Name, m.SystemUpTime, m.Mode FROM NPM_UCSManagers m WITH(NOLOCK) WHERE m.NodeID=@NodeID";
            }

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsManager(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Upserts a manager row keyed by NodeID. With writeSensitiveData, it first saves the
        /// username and password in the credential store and writes the credential ID and UseSSL;
        /// without it, the credential and SSL columns of an existing row are left alone. Returns
        /// whether the final batch reported any affected rows. A null manager is rejected before
        /// anything is written.
        /// </summary>
        public bool InsertUpdateUCSManager(UCSManager ucsManager, bool writeSensitiveData)
        {
            if (ucsManager == null)
                throw new ArgumentNullException("ucsManager");

            SqlCommand cmd;

            if (writeSensitiveData)
            {
                UsernamePasswordCredential credential = new UsernamePasswordCredential();
                // An existing CredentialID means the stored credential is fetched and overwritten
                // in place, so its ID stays the same.
                if (ucsManager.CredentialID != null)
                {
                    credential = CredentialManager.GetCredential<UsernamePasswordCredential>(CredentialOwner, (int)ucsManager.CredentialID);
                    credential.Username = ucsManager.UserName;
                    credential.Password = ucsManager.Password;
                    CredentialManager.UpdateCredential<UsernamePasswordCredential>(CredentialOwner, credential);
                }
                else
                {
                    // A new credential is added with no ID, and its Name is set to the username.
                    credential.SetIdToNull();
                    credential.Name = ucsManager.UserName;
                    credential.Username = ucsManager.UserName;
                    credential.Password = ucsManager.Password;
                    CredentialManager.AddCredential<UsernamePasswordCredential>(CredentialOwner, credential);
                }

                // Copies back the ID held by the credential object after the update or add, so the
                // manager row points at the stored credential.
                ucsManager.CredentialID = credential.ID;

                // The UPDATE runs first; only when it matches no row (@@rowcount = 0) is a row
                // inserted. That same first-insert branch also stamps the node's machine type,
                // vendor, icon and SysObjectId, so a later update leaves those Nodes columns as
                // they are.
                string sql = @"
UPDATE NPM_UCSManagers SET Port=@Port, CredentialID=@CredentialID, Name=@Name, SystemUpTime=@SystemUpTime, Mode=@Mode, UseSSL=@Ssl
   WHERE NodeID=@NodeID
IF (@@rowcount = 0)
BEGIN
   INSERT INTO NPM_UCSManagers(NodeID, Port, CredentialID, Name, SystemUpTime, Mode, UseSSL)
   VALUES(@NodeID, @Port, @CredentialID, @Name, @SystemUpTime, @Mode, @Ssl);
   UPDATE Nodes SET MachineType = 'Cisco UCS', Vendor = 'Cisco', VendorIcon='9.gif', SysObjectId= '1.3.6.1.4.1.9.12.3.1.3.847'
   WHERE NodeID=@NodeID
END
";
                cmd = SqlHelper.GetTextCommand(sql);

                // Initialize's return value replaces ucsManager before any parameter is read, so
                // the parameters use the object it returns.
                var helper = new DALHelper<UCSManager>();
                ucsManager = helper.Initialize(ucsManager);

               
                cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = ucsManager.NodeID;
                cmd.Parameters.Add("@Port", SqlDbType.Int).Value = ucsManager.Port;
                // A null CredentialID becomes DBNull; the boxed int is cast to object so both
                // branches of the conditional share one type.
                cmd.Parameters.Add("@CredentialID", SqlDbType.Int).Value = ucsManager.CredentialID == null ? DBNull.Value : (ucsManager.CredentialID.Value as object);
                // A null Name or Mode is sent as an empty string rather than NULL.
                cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 2048).Value = ucsManager.Name ?? "";
                cmd.Parameters.Add("@SystemUpTime", SqlDbType.NVarChar, 20).Value = ucsManager.SystemUpTime;
                cmd.Parameters.Add("@Mode", SqlDbType.NVarChar, 100).Value = ucsManager.Mode ?? "";
                cmd.Parameters.Add("@Ssl", SqlDbType.Bit).Value = ucsManager.UseSSL;

                // This separate command sets the node's EntityType and runs before the upsert, on
                // both the insert and the update path. It is not part of the returned result.
                SqlCommand entityTypeCmd = SqlHelper.GetTextCommand("UPDATE Nodes SET EntityType='Orion.UCS' WHERE NodeID=@NodeID");
                entityTypeCmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = ucsManager.NodeID;

                SqlHelper.ExecuteNonQuery(entityTypeCmd);
            }
            else
            {
                // This batch does not set CredentialID or UseSSL on update, so a stored credential
                // survives. A new row gets a NULL CredentialID, and UseSSL is not listed in the
                // insert.
                const string sql =
                    @"
UPDATE NPM_UCSManagers SET Port=@Port, Name=@Name, SystemUpTime=@SystemUpTime, Mode=@Mode
   WHERE NodeID=@NodeID
IF (@@rowcount = 0)
   INSERT INTO NPM_UCSManagers(NodeID, Port, CredentialID, Name, SystemUpTime, Mode)
   VALUES(@NodeID, @Port, NULL, @Name, @SystemUpTime, @Mode)";

                cmd = SqlHelper.GetTextCommand(sql);

                var helper = new DALHelper<UCSManager>();
                ucsManager = helper.Initialize(ucsManager);

                cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = ucsManager.NodeID;
                cmd.Parameters.Add("@Port", SqlDbType.Int).Value = ucsManager.Port;
                cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 2048).Value = ucsManager.Name ?? "";
                cmd.Parameters.Add("@SystemUpTime", SqlDbType.NVarChar, 20).Value = ucsManager.SystemUpTime;
                cmd.Parameters.Add("@Mode", SqlDbType.NVarChar, 100).Value = ucsManager.Mode ?? "";
            }

            // The return value depends only on this upsert batch; the EntityType update above is
            // not counted.
            return SqlHelper.ExecuteNonQuery(cmd) > 0;
        }

        /// <summary>
        /// Maps manager columns by name, then fills UserName and Password from the credential store
        /// whenever a CredentialID was read. A read that selects CredentialID therefore costs one
        /// extra credential lookup per manager.
        /// </summary>
        internal UCSManager CreateUcsManager(IDataReader reader)
        {
            UCSManager result = new UCSManager();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "NodeID":
                        result.NodeID = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "Port":
                        result.Port = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "CredentialID":
                        result.CredentialID = DatabaseFunctions.GetNullableInt32(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "SystemUpTime":
                        result.SystemUpTime = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "UseSSL":
                        result.UseSSL = DatabaseFunctions.GetBoolean(reader, i);
                        break;
                    case "Mode":
                        result.Mode = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            // CredentialID is only present when the full column set was selected, so the reduced
            // query in GetUCSManager never reaches this lookup.
            if (result.CredentialID != null)
            {
                UsernamePasswordCredential credential = CredentialManager.GetCredential<UsernamePasswordCredential>(CredentialOwner, (int)result.CredentialID);
                result.UserName = credential.Username;
                result.Password = credential.Password;
            }

            return result;
        }

        /// <summary>
        /// Returns the power supply with this ID, or null when none matches.
        /// </summary>
        public UCSPsu GetUCSPsu(long psuID)
        {
            const string sql = @"SELECT p.* FROM NPM_UCSPsus p WITH(NOLOCK) WHERE p.ID=@PsuID";

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@PsuID", SqlDbType.BigInt).Value = psuID;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateUcsPsu(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Casts the enum to int and delegates, matching the fan overload pair.
        /// </summary>
        public IList<UCSPsu> GetUCSPsus(long parentID, UcsParentType parentType)
        {
            return GetUCSPsus(parentID, (int) parentType);
        }

        /// <summary>
        /// Filters on both ParentID and ParentType like the fan query, but sorts only by Name,
        /// since power supplies have no Module column here.
        /// </summary>
        public IList<UCSPsu> GetUCSPsus(long parentID, int parentType)
        {
            const string sql = @"SELECT p.* FROM NPM_UCSPsus p WITH(NOLOCK) WHERE p.ParentID=@ParentID AND p.ParentType=@ParentType ORDER BY Name ASC";
            List<UCSPsu> result = new List<UCSPsu>();

            SqlCommand cmd = SqlHelper.GetTextCommand(sql);
            cmd.Parameters.Add("@ParentID", SqlDbType.BigInt).Value = parentID;
            cmd.Parameters.Add("@ParentType", SqlDbType.Int).Value = parentType;
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateUcsPsu(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Maps power supply columns by name, with the same defensive ParentType read as for fans.
        /// </summary>
        internal UCSPsu CreateUcsPsu(IDataReader reader)
        {
            UCSPsu result = new UCSPsu();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                switch (name)
                {
                    case "ID":
                        result.ID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    case "ParentID":
                        result.ParentID = DatabaseFunctions.GetLong(reader, i);
                        break;
                    // Like the fan mapping, a read failure or an undefined number is logged and
                    // replaced with UcsParentType.Other instead of failing the whole list.
                    case "ParentType":
                        try
                        {
                            result.ParentType = (UcsParentType) DatabaseFunctions.GetInt32(reader, i);
                            if (!Enum.IsDefined(typeof(UcsParentType), result.ParentType))
                                throw new InvalidCastException("Not a UcsParentType: " + (int)result.ParentType);
                        }
                        catch (InvalidCastException ex)
                        {
                            log.Error("Cannot cast db field to UcsParentType", ex);
                            result.ParentType = UcsParentType.Other;
                        }
                        break;
                    case "DistinguishedName":
                        result.DistinguishedName = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Power":
                        result.Power = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Status":
                        result.Status = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Model":
                        result.Model = DatabaseFunctions.GetString(reader, i);
                        break;
                    case "Name":
                        result.Name = DatabaseFunctions.GetString(reader, i);
                        break;
                }
            }

            return result;
        }
        #endregion
    }
}
