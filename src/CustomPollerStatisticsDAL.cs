/*
 * Loads custom poller statistics from CustomPollerStatistics_Detail, selecting rows through the
 * assignment IDs in CustomPollerAssignment that belong to the poller. An interfaceID of 0 means a
 * node-level assignment, matched by NodeID with InterfaceID=0. Any other interfaceID is matched by
 * InterfaceID alone, with no node filter. Every read turns each row into a CustomPollerStatistic
 * through CreateCustomPollerStatistics. The Unity-injected SqlHelper and DatabaseFunctions have to
 * be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using Unity;
using ValteMex.Logging;

namespace ValteMex.NPM.BusinessLayer
{
	/// <summary>
	/// Data acces layer for getting history and pooled statistics
	/// </summary>
	public class CustomPollerStatisticsDAL : ValteMex.NPM.BusinessLayer.ICustomPollerStatisticsDAL
	{
        private ISqlHelper sqlHelper;

        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        private IDatabaseFunctions databaseFunctions;

        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }

		#region ICustomPollerStatisticsDAL Members

		/// <summary>
		/// Collects the statistics of every assignment of the poller, across all nodes and
		/// interfaces, in no set order and with no limit; the list is empty when nothing matches.
		/// </summary>
		public List<CustomPollerStatistic> GetCustomPollerHistoryStatistics(Guid customPollerID)
		{
			string queryText = @"SELECT * FROM CustomPollerStatistics_Detail WITH(NOLOCK) 
WHERE (CustomPollerAssignmentID in (SELECT CustomPollerAssignmentID FROM CustomPollerAssignment WITH(NOLOCK) WHERE CustomPollerID = @CustomPollerID))";

		    var result = new List<CustomPollerStatistic>();
			using (SqlCommand cmd = this.SqlHelper.GetTextCommand(queryText))
			{
				cmd.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;
				using (IDataReader reader = this.SqlHelper.ExecuteReader(cmd))
				{
				    while (reader.Read())
				    {
				        result.Add(CreateCustomPollerStatistics(reader));
				    }
				}
			}
		    return result;
		}

		/// <summary>
		/// Counts the matching assignment rows and reports whether there is at least one, so a
		/// poller counts as assigned to a node only through a node-level row.
		/// </summary>
		public bool IsAssigned(Guid customPollerID, int nodeID, int interfaceID)
		{
			string queryText = @"
				SELECT count(*) FROM CustomPollerAssignment WITH(NOLOCK) 
				WHERE CustomPollerID = @CustomPollerID AND NodeID = @NodeID AND InterfaceID=0
				";
			// A nonzero interfaceID replaces the node query, so the check then ignores the node
			// and looks only at the interface.
			if (interfaceID != 0)
				queryText = @"
				SELECT count(*) FROM CustomPollerAssignment WITH(NOLOCK) 
				WHERE CustomPollerID = @CustomPollerID AND InterfaceID=@InterfaceID
				";

			int count = 0;
			using (SqlCommand cmd = this.SqlHelper.GetTextCommand(queryText))
			{
				cmd.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;
				cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
				if (interfaceID != 0)
					cmd.Parameters.Add("@InterfaceID", SqlDbType.Int).Value = interfaceID;

				using (IDataReader reader = this.SqlHelper.ExecuteReader(cmd))
				{
					// COUNT(*) always returns exactly one row, so this single Read is enough. For
					// example, 2 matching rows give count 2 and the method returns true.
					reader.Read();
					count = Convert.ToInt32(reader.GetValue(0));
				}
			}
			return count != 0;
		}

		/// <summary>
		/// Returns the newest statistics first, capped at numberOfElements rows by SET ROWCOUNT.
		/// For example, 10 returns at most the 10 latest rows by DateTime. A value of 0 means SET
		/// ROWCOUNT 0, which removes the cap and returns every match.
		/// </summary>
		public List<CustomPollerStatistic> GetCustomPollerStatistics(Guid customPollerID, int nodeID, int interfaceID, int numberOfElements)
		{
			string queryText = null;
			
			if (interfaceID == 0)
				queryText = @"
Set ROWCOUNT @RowCount

SELECT * FROM CustomPollerStatistics_Detail WITH(NOLOCK) 
WHERE (CustomPollerAssignmentID in (SELECT CustomPollerAssignmentID FROM CustomPollerAssignment WITH(NOLOCK) 
WHERE CustomPollerID = @CustomPollerID AND NodeID = @NodeID AND InterfaceID=0)) ORDER BY DateTime DESC

Set ROWCOUNT 0
";
				
			else
				queryText = @"
Set ROWCOUNT @RowCount

SELECT * FROM CustomPollerStatistics_Detail WITH(NOLOCK) 
WHERE (CustomPollerAssignmentID in (SELECT CustomPollerAssignmentID FROM CustomPollerAssignment WITH(NOLOCK) 
WHERE CustomPollerID = @CustomPollerID AND InterfaceID = @InterfaceID)) ORDER BY DateTime DESC

Set ROWCOUNT 0
";
			List<CustomPollerStatistic> result = new List<CustomPollerStatistic>();

			using (SqlCommand cmd = this.SqlHelper.GetTextCommand(queryText))
			{
				cmd.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;
				// Adds only the filter parameter that the chosen query text references, plus the
				// row cap.
				if (interfaceID == 0)
					cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
				else
					cmd.Parameters.Add("@InterfaceID", SqlDbType.Int).Value = interfaceID;

				cmd.Parameters.Add("@RowCount", SqlDbType.Int).Value = numberOfElements;

				using (IDataReader reader = this.SqlHelper.ExecuteReader(cmd))
				{
				    while (reader.Read())
				    {
				        result.Add(CreateCustomPollerStatistics(reader));
				    }
				}
			}
		    return result;
		}

	    /// <summary>
	    /// Maps one reader row by column name, reading each column with a DatabaseFunctions getter
	    /// of the matching type: Archive as a byte, the rate, status and total columns as floats,
	    /// and Status and RowID as strings.
	    /// </summary>
	    public CustomPollerStatistic CreateCustomPollerStatistics(IDataReader reader)
        {
            return new CustomPollerStatistic
                       {
                           Archive = this.DatabaseFunctions.GetByte(reader, "Archive"),
                           AvgRate = this.DatabaseFunctions.GetFloat(reader, "AvgRate"),
                           CustomPollerAssignmentID = this.DatabaseFunctions.GetGuid(reader, "CustomPollerAssignmentID"),
                           DateTime = this.DatabaseFunctions.GetDateTime(reader, "DateTime"),
                           MaxRate = this.DatabaseFunctions.GetFloat(reader, "MaxRate"),
                           MinRate = this.DatabaseFunctions.GetFloat(reader, "MinRate"),
                           RawStatus = this.DatabaseFunctions.GetFloat(reader, "RawStatus"),
                           Status = this.DatabaseFunctions.GetString(reader, "Status"),
                           Total = this.DatabaseFunctions.GetFloat(reader, "Total"),
                           RowID = this.DatabaseFunctions.GetString(reader, "RowID")
                       };
        }

		#endregion

	}
}
