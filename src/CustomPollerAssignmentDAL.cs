/*
 * Reads and writes custom poller assignments, which link a custom poller to a node and, when
 * InterfaceID is not 0, to one of its interfaces. It also keeps the job ID rows stored per node or
 * interface and poll interval. Every query is parameterized text run through the injected helpers.
 * The assignment queries all select the shared Columns list, so the single row mapper
 * CreateCustomPollerAssignment can read each field by position. Reads use the NOLOCK hint, so they
 * do not wait on writers and can see uncommitted rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Unity;
using ValteMex.InformationService.Contract2;
using ValteMex.Logging;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Apart from the two injected helpers this class holds no fields, so each call depends only on
    /// its arguments and the database.
    /// </summary>
    internal class CustomPollerAssignmentDAL : ICustomPollerAssignmentDAL
    {
        #region Columns and dependencies
        /// <summary>
        /// This is the select list shared by every assignment query. Its order must stay in step
        /// with ColumnOrder, because rows are read by position and not by column name.
        /// </summary>
        private const string Columns = "CustomPollerAssignmentID, AssignmentName, CustomPollerID, NodeID, InterfaceID";

        /// <summary>
        /// These are ordinals into Columns: ID is 0, which makes NodeID 3 and InterfaceID 4. Adding
        /// or reordering a column means changing both places together.
        /// </summary>
        private enum ColumnOrder
        {
            ID,
            AssignmentName,
            CustomPollerID,
            NodeID,
            InterfaceID
        };

        private ISqlHelper sqlHelper;

        /// <summary>
        /// Unity fills this property through the Dependency attribute. Methods that build commands
        /// through SqlHelper fail with NullReferenceException if it was never injected.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        private IDatabaseFunctions databaseFunctions;

        /// <summary>
        /// Injected the same way, this supplies the typed column readers used by the row mapper and
        /// by the reader loops below.
        /// </summary>
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }
        #endregion

        #region getter Assignment

        /// <summary>
        /// Looks up one assignment by CustomPollerAssignmentID through the shared Collection
        /// helper. A null result becomes ArgumentOutOfRangeException naming the requested ID, so
        /// callers never receive null.
        /// </summary>
        public CustomPollerAssignment GetCustomPollerAssignment(Guid id)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE CustomPollerAssignmentID=@id", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@id", id) };
            CustomPollerAssignment assignment = Collection<Guid, CustomPollerAssignment>.GetCollectionItem<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
            if (assignment == null)
            {
                throw new ArgumentOutOfRangeException("id", String.Format("CustomPollerAssignment Id {0} does not exist", id));
            }
            return assignment;
        }

        /// <summary>
        /// The filter places no condition on InterfaceID, so node-level and interface-level rows of
        /// that poller on that node both qualify. A missing match throws instead of returning null.
        /// </summary>
        public CustomPollerAssignment GetCustomPollerAssignmentForNode(int nodeId, Guid customPollerId)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE NodeID=@NodeID AND CustomPollerID = @CustomPollerID", Columns);
            SqlParameter[] param = new SqlParameter[]
                                       {
                                           new SqlParameter("@NodeID", nodeId),
                                           new SqlParameter("@CustomPollerID", customPollerId)
                                       };
            CustomPollerAssignment assignment = Collection<Guid, CustomPollerAssignment>.GetCollectionItem<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
            if (assignment != null)
            {
                return assignment;
            }
            throw new ArgumentOutOfRangeException("id", "CustomPollerAssignment does not exist");
        }

        /// <summary>
        /// Returns every assignment of one poller, across all nodes and interfaces.
        /// </summary>
        public CustomPollerAssignments GetAssignmentsByCustomPollerID(Guid customPollerID)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE CustomPollerID=@customPollerID", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@customPollerID", customPollerID) };
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }

        /// <summary>
        /// Both IDs must match; passing interfaceID 0 selects only the node-level assignments of
        /// that node.
        /// </summary>
        public CustomPollerAssignments GetAssignmentsByObjectsID(int nodeID, int interfaceID)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE NodeID=@nodeID AND InterfaceID=@interfaceID", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@nodeID", nodeID),
                                                        new SqlParameter("@interfaceID", interfaceID)};
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }

        public CustomPollerAssignments GetAssignmentsByAssignmentIDs(List<string> assignmentIDs)
        {
            // An empty IN list is a syntax error in SQL Server.
            if (assignmentIDs.Count == 0) return new CustomPollerAssignments();
            // Each ID gets its own parameter, named by its position, so the values never enter the
            // SQL text. For the list ["a", "b"] this makes @id0 and @id1, and the query ends with
            // IN (@id0,@id1). The list must stay within SQL Server's limit on parameters per
            // command.
            SqlParameter[] param = assignmentIDs.Select((x, index) => new SqlParameter("@id" + index, x)).ToArray();
            var ids = string.Join(",", param.Select(p => p.ParameterName));
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE CustomPollerAssignmentID in ({1})", Columns, ids);
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }
        #endregion

        #region Assignment management
        /// <summary>
        /// Returns only assignments whose node still exists in Nodes. Rows with InterfaceID 0 skip
        /// the interface check; the others also need their interface to exist in Interfaces. Rows
        /// pointing at deleted objects are left out here but not removed.
        /// </summary>
        public CustomPollerAssignments GetAllCustomPollerAssignments()
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment cpa WITH(NOLOCK) WHERE cpa.NodeID in (select NodeID from Nodes WITH(NOLOCK)) AND (cpa.InterfaceID = 0 OR cpa.InterfaceID in (select InterfaceID FROM Interfaces WITH(NOLOCK)))", Columns);
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query);
        }

        /// <summary>
        /// Collects the distinct RowID values recorded in CustomPollerStatus for one assignment.
        /// Because of the inner join, nothing is returned once the assignment row itself is gone,
        /// even if status rows remain. An assignment with no status rows gives an empty list.
        /// </summary>
        public List<string> GetRowsByCustomPollerAssignment(CustomPollerAssignment customPollerAssignment)
        {
            List<string> uniqueRowIds = new List<string>();
            var textCommand = @"SELECT DISTINCT RowID FROM CustomPollerStatus WITH(NOLOCK)
INNER JOIN CustomPollerAssignment  WITH(NOLOCK)ON CustomPollerAssignment.CustomPollerAssignmentID = CustomPollerStatus.CustomPollerAssignmentID
WHERE CustomPollerAssignment.CustomPollerAssignmentID = @CustomPollerAssignmentID";

            using (var cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.Add("@CustomPollerAssignmentID", SqlDbType.UniqueIdentifier).Value = customPollerAssignment.CustomPollerAssignmentID;
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        uniqueRowIds.Add(DatabaseFunctions.GetString(reader, "RowID"));
                    }
                }
            }

            return uniqueRowIds;

        }

        /// <summary>
        /// Writes the object's fields exactly as given. No ID is generated here, so the caller
        /// supplies CustomPollerAssignmentID.
        /// </summary>
        public void CreateNewAssignment(CustomPollerAssignment customPollerAssignment)
        {
            string textCommand =
                @"INSERT INTO CustomPollerAssignment ([CustomPollerAssignmentID], [AssignmentName], [CustomPollerID], [NodeID], [InterfaceID])
VALUES (@CustomPollerAssignmentID, @AssignmentName, @CustomPollerID,  @NodeID, @InterfaceID)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("CustomPollerAssignmentID", customPollerAssignment.CustomPollerAssignmentID);
                cmd.Parameters.AddWithValue("AssignmentName", customPollerAssignment.AssignmentName);
                cmd.Parameters.AddWithValue("CustomPollerID", customPollerAssignment.CustomPollerID);
                cmd.Parameters.AddWithValue("NodeID", customPollerAssignment.NodeID);
                cmd.Parameters.AddWithValue("InterfaceID", customPollerAssignment.InterfaceID);

                SqlHelper.ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// Overwrites the name, poller, node and interface of the row with the same
        /// CustomPollerAssignmentID. A null argument is ignored. An ID with no matching row changes
        /// nothing and raises no error, because the affected-row count is discarded.
        /// </summary>
        public void UpdateAssignment(CustomPollerAssignment customPollerAssignment)
        {
            if (customPollerAssignment != null)
            {
                const string textCommand =
                    "UPDATE dbo.[CustomPollerAssignment] SET AssignmentName = @assignmentName, CustomPollerID = @customPollerID, NodeID = @nodeID, InterfaceID = @interfaceID " +
                    "WHERE CustomPollerAssignmentID = @customPollerAssignmentID";

                using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
                {
                    cmd.Parameters.AddWithValue("customPollerAssignmentID", customPollerAssignment.CustomPollerAssignmentID);
                    cmd.Parameters.AddWithValue("assignmentName", customPollerAssignment.AssignmentName);
                    cmd.Parameters.AddWithValue("customPollerID", customPollerAssignment.CustomPollerID);
                    cmd.Parameters.AddWithValue("nodeID", customPollerAssignment.NodeID);
                    cmd.Parameters.AddWithValue("interfaceID", customPollerAssignment.InterfaceID);

                    SqlHelper.ExecuteNonQuery(cmd);
                }
            }
        }


        /// <summary>
        /// Deletes by the poller, node and interface triple rather than by ID, so every assignment
        /// sharing that triple is removed, whatever its ID or name.
        /// </summary>
        public void DeleteAssignment(CustomPollerAssignment customPollerAssignment)
        {
            string textCommand =
                "DELETE FROM CustomPollerAssignment WHERE (CustomPollerID = @CustomPollerID) AND (NodeID = @NodeID) AND (InterfaceID = @InterfaceID)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("CustomPollerAssignmentID", customPollerAssignment.CustomPollerAssignmentID);
                cmd.Parameters.AddWithValue("AssignmentName", customPollerAssignment.AssignmentName);
                cmd.Parameters.AddWithValue("CustomPollerID", customPollerAssignment.CustomPollerID);
                cmd.Parameters.AddWithValue("NodeID", customPollerAssignment.NodeID);
                cmd.Parameters.AddWithValue("InterfaceID", customPollerAssignment.InterfaceID);

                SqlHelper.ExecuteScalar(cmd);
            }
        }

        #endregion

        #region getting and setting JobIDs
        /// <summary>
        /// Lists the job IDs stored for a node, one per poll interval it has, and returns an empty
        /// list when there are none. Ordinal 0 is JobID, the only selected column.
        /// </summary>
        public List<Guid> GetJobIDsForNode(int nodeId)
        {
            string textCommand = "SELECT JobID FROM NodeCustomPollerJobs WITH(NOLOCK) WHERE NodeID=@node";
            List<Guid> jobIDs = new List<Guid>();
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("node", nodeId);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        jobIDs.Add(DatabaseFunctions.GetGuid(reader, 0));
                    }
                }
            }
            return jobIDs;
        }

        /// <summary>
        /// This is the interface counterpart of GetJobIDsForNode and reads
        /// InterfaceCustomPollerJobs.
        /// </summary>
        public List<Guid> GetJobIDsForInterface(int interfaceId)
        {
            string textCommand = "SELECT JobID FROM InterfaceCustomPollerJobs WITH(NOLOCK) WHERE InterfaceID=@interface";
            List<Guid> jobIDs = new List<Guid>();
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("interface", interfaceId);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        jobIDs.Add(DatabaseFunctions.GetGuid(reader, 0));
                    }
                }
            }
            return jobIDs;
        }

        /// <summary>
        /// Upserts the job keyed by node and poll interval. For node 5 at interval 300, an existing
        /// (5, 300) row gets its JobID replaced; otherwise a new row is inserted. Other intervals
        /// of the same node keep their own rows.
        /// </summary>
        public void SetJobIDForNode(int nodeId, int pollInterval, Guid jobId)
        {
            string textCommand = @"IF EXISTS (SELECT JobID FROM NodeCustomPollerJobs WHERE NodeID=@node AND PollInterval=@PollInterval)
	UPDATE NodeCustomPollerJobs SET JobID=@job WHERE NodeID=@node AND PollInterval=@PollInterval
ELSE
	INSERT NodeCustomPollerJobs (NodeID, PollInterval, JobID) VALUES (@node, @PollInterval, @job)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("node", nodeId);
                cmd.Parameters.AddWithValue("PollInterval", pollInterval);
                cmd.Parameters.AddWithValue("job", jobId);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// This is the same upsert, keyed by interface and poll interval in
        /// InterfaceCustomPollerJobs.
        /// </summary>
        public void SetJobIDForInterface(int interfaceId, int pollInterval, Guid jobId)
        {
            string textCommand = @"IF EXISTS (SELECT JobID FROM InterfaceCustomPollerJobs WHERE InterfaceID=@interface AND PollInterval=@PollInterval)
	UPDATE InterfaceCustomPollerJobs SET JobID=@job WHERE InterfaceID=@interface AND PollInterval=@PollInterval
ELSE
	INSERT InterfaceCustomPollerJobs (InterfaceID, PollInterval, JobID) VALUES (@interface, @PollInterval, @job)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("interface", interfaceId);
                cmd.Parameters.AddWithValue("PollInterval", pollInterval);
                cmd.Parameters.AddWithValue("job", jobId);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Returns distinct positive node IDs that have at least one assignment but no
        /// NodeCustomPollerJobs row at any interval. Job rows in InterfaceCustomPollerJobs are not
        /// consulted, so a node with only interface jobs is still listed.
        /// </summary>
        public List<int> GetNodesWithoutCustomPollerJobs()
        {
            var textCommand = @"SELECT DISTINCT NodeID FROM CustomPollerAssignment WITH(NOLOCK)
WHERE NodeID > 0
AND NOT EXISTS 
(SELECT JobID FROM NodeCustomPollerJobs WITH(NOLOCK) WHERE NodeCustomPollerJobs.NodeID=CustomPollerAssignment.NodeID)";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    List<int> nodeIds = new List<int>();
                    while (reader.Read())
                    {
                        nodeIds.Add(DatabaseFunctions.GetInt32(reader, 0));
                    }
                    return nodeIds;
                }
            }
        }
        /// <summary>
        /// Includes both the node-level and the interface-level assignments of the node;
        /// GetAssignmentsForNodeOnly narrows this to InterfaceID 0.
        /// </summary>
        public CustomPollerAssignments GetAssignmentsForNode(int nodeId)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE NodeID=@id", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@id", nodeId) };
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }

        //Empty interface, 
        public CustomPollerAssignments GetAssignmentsForNodeOnly(int nodeId)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE NodeID=@id AND InterfaceID = 0", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@id", nodeId) };
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }

        /// <summary>
        /// Filters on InterfaceID alone, so passing 0 would return the node-level assignments of
        /// every node.
        /// </summary>
        public CustomPollerAssignments GetAssignmentsForInterface(int interfaceId)
        {
            string query = string.Format("SELECT {0} FROM CustomPollerAssignment WITH(NOLOCK) WHERE InterfaceID=@id", Columns);
            SqlParameter[] param = new SqlParameter[] { new SqlParameter("@id", interfaceId) };
            return Collection<Guid, CustomPollerAssignment>.FillCollection<CustomPollerAssignments>(CreateCustomPollerAssignment, query, param);
        }

        /// <summary>
        /// Clears the node's job rows for every poll interval in one statement.
        /// </summary>
        public void DeleteJobIDsForNode(int nodeId)
        {
            string textCommand = "DELETE FROM NodeCustomPollerJobs WHERE NodeID=@node";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("node", nodeId);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Clears the interface's job rows for every poll interval.
        /// </summary>
        public void DeleteJobIDsForInterface(int interfaceId)
        {
            string textCommand = "DELETE FROM InterfaceCustomPollerJobs WHERE InterfaceID=@interface";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("interface", interfaceId);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Checks both job tables at once through a UNION. A non-null scalar means some row carries
        /// the job ID. No matching row yields null, which is returned as false.
        /// </summary>
        public bool CustomPollerJobExists(Guid jobId)
        {
            string textCommand = @"
SELECT 1 FROM 
(
	SELECT JobID FROM NodeCustomPollerJobs WITH(NOLOCK) 
	UNION
	SELECT JobID FROM InterfaceCustomPollerJobs WITH(NOLOCK)
)AS T
WHERE JobID=@jobId";
            using (SqlCommand cmd = SqlHelper.GetTextCommand(textCommand))
            {
                cmd.Parameters.AddWithValue("@jobId", jobId);
                return SqlHelper.ExecuteScalar(cmd) != null;
            }
        }

        /// <summary>
        /// Narrows the check to one server. Interface jobs are mapped to their node through
        /// Interfaces, and each node to its engine. The job counts only if that engine's ServerName
        /// equals machineName, so a job whose node is missing from Nodes is not found.
        /// </summary>
        public bool CustomPollerJobExists(Guid jobId, string machineName)
        {
            string textCommand = @"
SELECT 1 FROM 
(
	SELECT NodeID, JobID FROM NodeCustomPollerJobs WITH(NOLOCK) 
	UNION
	SELECT i.NodeID, JobID FROM InterfaceCustomPollerJobs ij WITH(NOLOCK) INNER JOIN Interfaces i WITH(NOLOCK) ON (i.InterfaceID=ij.InterfaceID)
)AS T
INNER JOIN Nodes n WITH(NOLOCK) ON (n.NodeID=T.NodeID)
JOIN Engines e WITH(NOLOCK) ON (e.EngineID=n.EngineID)
WHERE T.JobID=@jobId AND e.ServerName=@serverName";

            // The server name is sent with an explicit nvarchar(50) type instead of one inferred
            // from the string.
            SqlParameter[] parameters = new SqlParameter[]
                                            {
                                                new SqlParameter("@jobId", jobId),
                                                new SqlParameter("@serverName", SqlDbType.NVarChar, 50) { Value = machineName }
                                            };
            return SqlHelper.ExecuteExistsParams(textCommand, parameters);
        }
        #endregion

        /// <summary>
        /// This row mapper is passed to the Collection helpers. It reads each field by its
        /// ColumnOrder ordinal, so it only works on result sets that select Columns in that order.
        /// </summary>
        private CustomPollerAssignment CreateCustomPollerAssignment(IDataReader reader)
        {
            return new CustomPollerAssignment
            {
                CustomPollerAssignmentID = DatabaseFunctions.GetGuid(reader, (int)ColumnOrder.ID),
                AssignmentName = DatabaseFunctions.GetString(reader, (int)ColumnOrder.AssignmentName),
                CustomPollerID = DatabaseFunctions.GetGuid(reader, (int)ColumnOrder.CustomPollerID),
                NodeID = DatabaseFunctions.GetInt32(reader, (int)ColumnOrder.NodeID),
                InterfaceID = DatabaseFunctions.GetInt32(reader, (int)ColumnOrder.InterfaceID)
            };
        }
    }
}
