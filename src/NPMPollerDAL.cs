/*
 * Reads and writes rows of NPM_Pollers, keyed by node and technology, through the SqlHelper and
 * DatabaseFunctions that Unity injects via the [Dependency] properties. Each read builds a
 * parameterized text command and joins Nodes so that only pollers whose node still exists are
 * returned. CreateNPMPoller then maps each row. The technology enum is stored as its name string:
 * queries bind Enum.GetName and mapping parses the name back. Both write methods pass the poller
 * through DALHelper.Initialize first and store a DateTime.MinValue LastPoll as NULL.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Unity;

using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common;

#endregion

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Provides Data Access for poller objects in the database
    /// </summary>
    public class NPMPollerDAL : INPMPollerDAL
    {
        /// <summary>
        /// Every method dereferences SqlHelper and DatabaseFunctions without a null check. The
        /// object must therefore come from the container, or have both properties set, before any
        /// query runs.
        /// </summary>
        private ISqlHelper sqlHelper;
        /// <summary>
        /// Gets or sets the SqlHelper class to use for database access
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get
            {
                return sqlHelper;
            }
            set
            {
                sqlHelper = value;
            }
        }
        private IDatabaseFunctions databaseFunctions;
        /// <summary>
        /// Gets or sets the DatabaseFunctions class to use for database access
        /// </summary>
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get
            {
                return databaseFunctions;
            }
            set
            {
                databaseFunctions = value;
            }
        }

        /// <summary>
        /// Returns the first matching row, or null when none matches. The while loop returns on its
        /// first pass, so it acts as an if, and the using block still disposes the reader on that
        /// early return. The LEFT JOIN combined with "n.NodeID IS NOT NULL" behaves as an inner
        /// join, dropping pollers whose node row is gone.
        /// </summary>
        public NPMPoller GetNPMPoller(int nodeId, NPMTechnology technology)
        {
            string query = "SELECT p.* FROM NPM_Pollers p WITH(NOLOCK) LEFT JOIN Nodes n WITH(NOLOCK) ON (n.NodeID = p.NodeID) WHERE p.NodeID=@NodeID AND p.Technology=@Technology AND n.NodeID IS NOT NULL";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeId;
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), technology);

            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateNPMPoller(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as the two-argument overload, but the node's engine must also have
        /// ServerName equal to machineName. That equality filter discards rows whose node has no
        /// matching Engines row, even though Engines is left-joined.
        /// </summary>
        public NPMPoller GetNPMPoller(int nodeId, NPMTechnology technology, string machineName)
        {
            string query =
                "SELECT p.* FROM NPM_Pollers p WITH(NOLOCK) \r\nLEFT JOIN Nodes n WITH(NOLOCK) ON (n.NodeID = p.NodeID)\r\nLEFT JOIN Engines e WITH(NOLOCK) ON (e.EngineID=n.EngineID) \r\nWHERE p.NodeID=@NodeID AND p.Technology=@Technology AND n.NodeID IS NOT NULL AND e.ServerName=@ServerName";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeId;
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), technology);
            cmd.Parameters.Add("@ServerName", SqlDbType.NVarChar, 50).Value = machineName;

            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return CreateNPMPoller(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the pollers of every technology on the node. When nothing matches, the result is
        /// an empty list, never null.
        /// </summary>
        public List<NPMPoller> GetNPMPollers(int nodeID)
        {
            string query = "SELECT p.* FROM NPM_Pollers p WITH(NOLOCK) LEFT JOIN Nodes n WITH(NOLOCK) ON (n.NodeID = p.NodeID) WHERE p.NodeID=@NodeID AND n.NodeID IS NOT NULL";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);
            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;

            List<NPMPoller> result = new List<NPMPoller>();
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateNPMPoller(reader));
                }
            }
            return result;
        }

        public List<NPMPoller> GetNPMPollers(NPMTechnology technology)
        {
            string query = "SELECT p.* FROM NPM_Pollers p WITH(NOLOCK) LEFT JOIN Nodes n WITH(NOLOCK) ON (n.NodeID = p.NodeID) WHERE p.Technology=@Technology AND n.NodeID IS NOT NULL";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), technology);

            List<NPMPoller> result = new List<NPMPoller>();
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateNPMPoller(reader));
                }
            }
            return result;
        }

        /// <summary>
        /// State is compared as a raw integer with p.State. Rows whose State is NULL never match,
        /// although mapping would read them as 0.
        /// </summary>
        public List<NPMPoller> GetNPMPollers(NPMTechnology technology, int state)
        {
            string query = "SELECT p.* FROM NPM_Pollers p WITH(NOLOCK) LEFT JOIN Nodes n WITH(NOLOCK) ON (n.NodeID = p.NodeID) WHERE p.Technology=@Technology AND p.State=@State AND n.NodeID IS NOT NULL";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), technology);
            cmd.Parameters.Add("@State", SqlDbType.Int).Value = state;

            List<NPMPoller> result = new List<NPMPoller>();
            using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(CreateNPMPoller(reader));
                }
            }
            return result;
        }

        public void InsertUpdateNPMPoller(NPMPoller poller)
        {
            if (poller == null) return;
            string query =
                "\r\nUPDATE NPM_Pollers SET JobID=@JobID, LastPoll=@LastPoll, State=@State \r\n   WHERE NodeID=@NodeID AND Technology=@Technology\r\nIF (@@rowcount = 0)\r\n   INSERT INTO NPM_Pollers(NodeID, Technology, JobID, Created, LastPoll, State)\r\n   VALUES(@NodeID, @Technology, @JobID, @Created, @LastPoll, @State)";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);

            DALHelper<NPMPoller> helper = new DALHelper<NPMPoller>();
            // Reassigning poller means every parameter below is read from the object Initialize
            // returns, not necessarily the one passed in.
            poller = helper.Initialize(poller);

            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = poller.NodeID;
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), poller.Technology);
            cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = poller.JobID;
            cmd.Parameters.Add("@Created", SqlDbType.DateTime).Value = poller.Created;
            // As in UpdateNPMPoller, a MinValue LastPoll (never polled) is stored as NULL.
            cmd.Parameters.Add("@LastPoll", SqlDbType.DateTime).Value = poller.LastPoll == DateTime.MinValue ? (object)DBNull.Value : poller.LastPoll;
            cmd.Parameters.Add("@State", SqlDbType.Int).Value = poller.State;
            SqlHelper.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Update only: if no row matches NodeID and Technology, nothing is written and no error is
        /// raised. Created is never changed here.
        /// </summary>
        public void UpdateNPMPoller(NPMPoller poller)
        {
            if (poller == null) return;
            string query = "UPDATE NPM_Pollers SET JobID=@JobID, LastPoll=@LastPoll, State=@State WHERE NodeID=@NodeID AND Technology=@Technology";
            SqlCommand cmd = SqlHelper.GetTextCommand(query);

            DALHelper<NPMPoller> helper = new DALHelper<NPMPoller>();
            poller = helper.Initialize(poller);

            cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = poller.NodeID;
            cmd.Parameters.Add("@Technology", SqlDbType.NVarChar, 50).Value = System.Enum.GetName(typeof(NPMTechnology), poller.Technology);
            cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = poller.JobID;
            // SQL Server's datetime type cannot hold DateTime.MinValue (year 1, below its 1753
            // lower bound). A never-polled value is therefore written as NULL instead of failing
            // the command.
            cmd.Parameters.Add("@LastPoll", SqlDbType.DateTime).Value = poller.LastPoll == DateTime.MinValue ? (object)DBNull.Value : poller.LastPoll;
            cmd.Parameters.Add("@State", SqlDbType.Int).Value = poller.State;
            SqlHelper.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Maps the columns by name rather than by position, so the column order of "SELECT p.*"
        /// does not matter. Columns not listed are skipped, and any listed column that is absent
        /// leaves that property at the NPMPoller default. A NULL JobID becomes Guid.Empty and a
        /// NULL State becomes 0. Created and LastPoll are read without a DBNull check, leaving NULL
        /// handling to GetDateTime.
        /// </summary>
        private NPMPoller CreateNPMPoller(IDataReader reader)
        {
            NPMPoller poller = new NPMPoller();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string colName = reader.GetName(i);
                switch (colName)
                {
                    case "NodeID":
                        poller.NodeID = DatabaseFunctions.GetInt32(reader, i);
                        break;
                    case "Technology":
                        // The stored name is parsed case-insensitively. A name that is not a
                        // member of NPMTechnology makes Enum.Parse throw, which aborts the whole
                        // read.
                        poller.Technology = (NPMTechnology)Enum.Parse(typeof(NPMTechnology), DatabaseFunctions.GetString(reader, i), true);
                        break;
                    case "JobID":
                        poller.JobID = reader.IsDBNull(i) ? Guid.Empty : DatabaseFunctions.GetGuid(reader, i);
                        break;
                    case "Created":
                        poller.Created = DatabaseFunctions.GetDateTime(reader, i);
                        break;
                    case "LastPoll":
                        poller.LastPoll = DatabaseFunctions.GetDateTime(reader, i);
                        break;
                    case "State":
                        poller.State = reader.IsDBNull(i) ? 0 : DatabaseFunctions.GetInt32(reader, i);
                        break;
                }
            }
            return poller;
        }
    }
}
