/*
 * Reads and writes the current custom poller status rows in SQL Server, and optionally historical
 * detail rows. Scalar results are upserted as one row per assignment. Table results replace all
 * status rows of an assignment with a delete and a bulk copy inside one transaction. Reads map
 * each reader row to a CustomPollerStatistic through a shared helper. Both injected helpers,
 * SqlHelper and DatabaseFunctions, must be set before any method runs, because every method uses
 * them without a null check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Unity;

using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;

using ValteMex.Orion.Common;

namespace ValteMex.NPM.BusinessLayer
{
	/// <summary>
	/// The sql implementation of the CustomPollerStatusDAL.
	/// </summary>
	class CustomPollerStatusDAL : ICustomPollerStatusDAL
	{
		/// <summary>
		/// Parameterless so the container can create the instance; the two dependencies arrive
		/// afterwards through the [Dependency] properties.
		/// </summary>
		public CustomPollerStatusDAL()
		{
		}

		/// <summary>
		/// Builds text commands and executes them; every public method goes through it.
		/// </summary>
		private ISqlHelper sqlHelper;

		/// <summary>
		/// Gets or sets the SQLHelper. Injected by Unity.
		/// </summary>
		/// <value>The SQL helper.</value>
		[Dependency]
		public ValteMex.NPM.BusinessLayer.DAL.ISqlHelper SqlHelper
		{
			get { return sqlHelper; }
			set { sqlHelper = value; }
		}

		/// <summary>
		/// Opens the dedicated connection for the transactional table write and reads typed column
		/// values in CreateCustomPollerStatistic.
		/// </summary>
		private IDatabaseFunctions databaseFunctions;

		/// <summary>
		/// Gets or sets the database functions.
		/// </summary>
		/// <value>The database functions.</value>
		[Dependency]
		public IDatabaseFunctions DatabaseFunctions
		{
			get { return databaseFunctions; }
			set { databaseFunctions = value; }
		}

		public List<CustomPollerStatistic> GetCustomPollerStatus(Guid customPollerID, int nodeID, int interfaceID)
		{
			string sql = null;
			// An interfaceID of 0 selects node-level assignments, matched by poller, node and
			// InterfaceID=0. Any other value matches by poller and interface only, so nodeID is
			// ignored. For example, (poller, 5, 0) returns node 5's rows, and (poller, 5, 12)
			// returns interface 12's rows.
			if (interfaceID == 0)
			{
				// we pass this 0,when there is no interface
				sql = @"
SELECT * FROM CustomPollerStatus WITH(NOLOCK) 
WHERE (CustomPollerAssignmentID in (SELECT CustomPollerAssignmentID FROM CustomPollerAssignment WITH(NOLOCK) 
WHERE CustomPollerID = @CustomPollerID AND NodeID = @NodeID AND InterfaceID=0))";
			}
			else
			{
				sql = @"
SELECT * FROM CustomPollerStatus WITH(NOLOCK) 
WHERE (CustomPollerAssignmentID in (SELECT CustomPollerAssignmentID FROM CustomPollerAssignment WITH(NOLOCK)  
WHERE CustomPollerID = @CustomPollerID AND InterfaceID = @InterfaceID))";
			}
			List<CustomPollerStatistic> result = new List<CustomPollerStatistic>();
			using (var cmd = this.SqlHelper.GetTextCommand(sql))
			{
				cmd.Parameters.Add("@CustomPollerID", SqlDbType.UniqueIdentifier).Value = customPollerID;
				// The parameters must follow the same branch as the SQL, because each query text
				// references only @NodeID or only @InterfaceID.
				if (interfaceID == 0)
				{
					// we pass this 0,when there is no interface
					cmd.Parameters.Add("@NodeID", SqlDbType.Int).Value = nodeID;
				}
				else
				{
					cmd.Parameters.Add("@InterfaceID", SqlDbType.Int).Value = interfaceID;
				}
				using (var reader = this.SqlHelper.ExecuteReader(cmd))
				{
					while (reader.Read())
					{
						// Passes false because CustomPollerStatus has a single Rate column rather
						// than min, avg and max columns.
						result.Add(this.CreateCustomPollerStatistic(reader, false));
					}
				}
			}
			// The list is empty, not null, when no assignment matches.
			return result;
		}

		public void RecordScalarStatus(Guid customPollerAssignmentId, DateTime timestamp, float? rate, float? total, float? rawStatus, string status, bool includeHistorical)
		{
			// IF EXISTS turns the write into an upsert, so this method keeps one status row per
			// assignment. When history is on, a detail row with Archive 0 is appended, and the
			// single rate fills MinRate, AvgRate and MaxRate.
			const string sql = @"IF EXISTS (SELECT * FROM CustomPollerStatus WHERE CustomPollerAssignmentID=@assignment)
	UPDATE CustomPollerStatus
	SET [DateTime]=@timestamp, Rate=@rate, Total=@total, RawStatus=@rawStatus, [Status]=@status
	WHERE CustomPollerAssignmentID=@assignment
ELSE
	INSERT CustomPollerStatus (CustomPollerAssignmentID, [DateTime], Rate, Total, RawStatus, [Status])
	VALUES (@assignment, @timestamp, @rate, @total, @rawStatus, @status)

IF @history=1
	INSERT CustomPollerStatistics_Detail (CustomPollerAssignmentID, Archive, [DateTime], MinRate, AvgRate, MaxRate, Total, RawStatus, [Status_N])
	VALUES (@assignment, 0, @timestamp, @rate, @rate, @rate, @total, @rawStatus, @status)";
			using (var cmd = this.SqlHelper.GetTextCommand(sql))
			{
				cmd.Parameters.Add("assignment", SqlDbType.UniqueIdentifier).Value = customPollerAssignmentId;
				cmd.Parameters.Add("timestamp", SqlDbType.DateTime).Value = timestamp;
				// A missing reading is sent as DBNull, because a parameter whose Value is null is
				// treated as not supplied rather than as SQL NULL.
				cmd.Parameters.Add("rate", SqlDbType.Real).Value = this.ValueOrDBNull(rate);
				cmd.Parameters.Add("total", SqlDbType.Real).Value = this.ValueOrDBNull(total);
				cmd.Parameters.Add("rawStatus", SqlDbType.Real).Value = this.ValueOrDBNull(rawStatus);
				cmd.Parameters.Add("status", SqlDbType.NVarChar, 1000).Value = status;
				// This bit decides whether the detail INSERT in the same batch runs.
				cmd.Parameters.Add("history", SqlDbType.Bit).Value = includeHistorical;

				this.SqlHelper.ExecuteNonQuery(cmd);
			}
		}

		public void RecordTableStatus(Guid customPollerAssignmentId, List<CustomPollerStatistic> rowStatuses, bool includeHistorical)
		{
			// Every existing status row of the assignment is deleted first, so rows that are no
			// longer reported disappear rather than linger beside the new set.
			const string deleteSql = @"DELETE FROM CustomPollerStatus WHERE CustomPollerAssignmentID=@assignment";

			// The DataTable name also serves as the bulk-copy destination table name.
			DataTable statusTable = new DataTable("CustomPollerStatus");
			DataColumn customPollerAssignmentColumn = new DataColumn("CustomPollerAssignmentID", typeof(Guid));
			DataColumn timestampColumn = new DataColumn("DateTime", typeof(DateTime));
			DataColumn rateColumn = new DataColumn("Rate", typeof(float));
			DataColumn totalColumn = new DataColumn("Total", typeof(float));
			DataColumn rawStatusColumn = new DataColumn("RawStatus", typeof(float));
			DataColumn statusColumn = new DataColumn("Status", typeof(string));
			DataColumn rowIdColumn = new DataColumn("RowID", typeof(string));
			statusTable.Columns.AddRange(new[]
			                        	{
			                        		customPollerAssignmentColumn,
			                        		timestampColumn,
			                        		rateColumn,
			                        		totalColumn,
			                        		rawStatusColumn,
			                        		statusColumn,
			                        		rowIdColumn
			                        	});

			// Each row takes its CustomPollerAssignmentID from the statistic itself, while the
			// delete uses the method argument. The Rate column is filled from AvgRate.
			foreach (CustomPollerStatistic cps in rowStatuses)
			{
				DataRow row = statusTable.NewRow();
				row[customPollerAssignmentColumn] = cps.CustomPollerAssignmentID;
				row[timestampColumn] = cps.DateTime;
				row[rateColumn] = this.ValueOrDBNull(cps.AvgRate);
				row[totalColumn] = this.ValueOrDBNull(cps.Total);
				row[rawStatusColumn] = this.ValueOrDBNull(cps.RawStatus);
				row[statusColumn] = cps.Status;
				row[rowIdColumn] = cps.RowID;
				statusTable.Rows.Add(row);
			}

			// Create a DataTable for bulk copying into the CustomPollerStatistics_Detail table
			DataTable detailTable = new DataTable("CustomPollerStatistics_Detail");
			// detailTable stays empty and is never copied when history is off.
			if (includeHistorical)
			{
				DataColumn archiveCustomPollerAssignmentColumn = new DataColumn("CustomPollerAssignmentID", typeof(Guid));
				DataColumn archiveColumn = new DataColumn("Archive", typeof(byte));
				DataColumn archiveTimestampColumn = new DataColumn("DateTime", typeof(DateTime));
				DataColumn minRateColumn = new DataColumn("MinRate", typeof(float));
				DataColumn avgRateColumn = new DataColumn("AvgRate", typeof(float));
				DataColumn maxRateColumn = new DataColumn("MaxRate", typeof(float));
				DataColumn archiveTotalColumn = new DataColumn("Total", typeof(float));
				DataColumn archiveRawStatusColumn = new DataColumn("RawStatus", typeof(float));
				DataColumn archiveStatusColumn = new DataColumn("Status_N", typeof(string));
				DataColumn archiveRowIdColumn = new DataColumn("RowID", typeof(string));
				detailTable.Columns.AddRange(new[]
				                        	{
				                        		archiveCustomPollerAssignmentColumn,
				                        		archiveColumn,
				                        		archiveTimestampColumn,
				                        		minRateColumn,
				                        		avgRateColumn,
				                        		maxRateColumn,
				                        		archiveTotalColumn,
				                        		archiveRawStatusColumn,
				                        		archiveStatusColumn,
				                        		archiveRowIdColumn
				                        	});
				// Each detail row gets Archive 0, and AvgRate copied into MinRate, AvgRate and
				// MaxRate, because each entry is one sample.
				foreach (CustomPollerStatistic cps in rowStatuses)
				{
					DataRow row = detailTable.NewRow();
					row[archiveCustomPollerAssignmentColumn] = cps.CustomPollerAssignmentID;
					row[archiveColumn] = 0;
					row[archiveTimestampColumn] = cps.DateTime;
					row[minRateColumn] = this.ValueOrDBNull(cps.AvgRate);
					row[avgRateColumn] = this.ValueOrDBNull(cps.AvgRate);
					row[maxRateColumn] = this.ValueOrDBNull(cps.AvgRate);
					row[archiveTotalColumn] = this.ValueOrDBNull(cps.Total);
					row[archiveRawStatusColumn] = this.ValueOrDBNull(cps.RawStatus);
					row[archiveStatusColumn] = cps.Status;
					row[archiveRowIdColumn] = cps.RowID;
					detailTable.Rows.Add(row);
				}
			}

			// The delete and the bulk copies commit together. If any step throws, the transaction
			// is disposed without Commit and rolled back, so the old status rows stay in place.
			using (SqlConnection conn = this.DatabaseFunctions.OpenNewDatabaseConnection())
			using (SqlTransaction tran = conn.BeginTransaction())
			{
				using (var cmd = this.SqlHelper.GetTextCommand(deleteSql))
				{
					cmd.Parameters.AddWithValue("assignment", customPollerAssignmentId);
					// The command is run on the transaction's own connection and transaction;
					// SqlClient rejects a command on a connection with a pending transaction
					// unless that transaction is attached to it.
					this.SqlHelper.ExecuteNonQuery(cmd, conn, tran);
				}

				this.SqlHelper.ExecuteBulkCopy(statusTable.TableName, statusTable, conn, tran);
				if (includeHistorical)
				{
					this.SqlHelper.ExecuteBulkCopy(detailTable.TableName, detailTable, conn, tran);
				}
				tran.Commit();
			}
		}

		/// <summary>
		/// Converts a nullable float into a value a parameter or DataRow accepts, turning a missing
		/// value into DBNull.
		/// </summary>
		private object ValueOrDBNull(float? v)
		{
			if (!v.HasValue)
				return DBNull.Value;
			return v.Value;
		}

		public CustomPollerStatistic GetLastStatus(Guid customPollerAssignmentId, String rowId)
		{
			// A null or empty rowId matches any row of the assignment. Otherwise only the row with
			// that RowID matches.
			string cmdText = String.IsNullOrEmpty(rowId)
				? @"SELECT * FROM CustomPollerStatus WITH(NOLOCK) WHERE CustomPollerAssignmentID=@assignment"
				: @"SELECT * FROM CustomPollerStatus WITH(NOLOCK) WHERE CustomPollerAssignmentID=@assignment AND (RowID = @row)";
			using (var cmd = this.SqlHelper.GetTextCommand(cmdText))
			{
				cmd.Parameters.AddWithValue("assignment", customPollerAssignmentId);
				if (!String.IsNullOrEmpty(rowId))
				{
					cmd.Parameters.AddWithValue("row", rowId);
				}
				using (IDataReader reader = this.SqlHelper.ExecuteReader(cmd))
				{
					// Only the first row the reader returns is used; no ORDER BY decides which row
					// that is.
					if (reader.Read())
					{
						return this.CreateCustomPollerStatistic(reader, false);
					}

					// Null means no status has been recorded yet for that assignment or row.
					return null;
				}
			}
		}

		public DateTime GetSQLTime()
		{
			// Uses the database server's clock rather than the local machine's. The cast relies on
			// GETDATE() never returning NULL.
			string sql = "SELECT GETDATE()";
			using (var cmd = this.SqlHelper.GetTextCommand(sql))
			{
				return (DateTime)this.SqlHelper.ExecuteScalar(cmd);
			}
		}

		/// <summary>
		/// When minMaxAvgRate is true, the MinRate, MaxRate and AvgRate columns are read, as in the
		/// detail table. When it is false, the single Rate column is used. Both callers in this
		/// class pass false.
		/// </summary>
		private CustomPollerStatistic CreateCustomPollerStatistic(IDataReader reader, bool minMaxAvgRate)
		{
			CustomPollerStatistic item = new CustomPollerStatistic();
			item.CustomPollerAssignmentID = this.DatabaseFunctions.GetGuid(reader, "CustomPollerAssignmentID");
			item.DateTime = this.DatabaseFunctions.GetDateTime(reader, "DateTime");
			if (minMaxAvgRate)
			{
				item.MinRate = this.DatabaseFunctions.GetFloat(reader, "MinRate");
				item.MaxRate = this.DatabaseFunctions.GetFloat(reader, "MaxRate");
				item.AvgRate = this.DatabaseFunctions.GetFloat(reader, "AvgRate");
			}
			else
			{
				// A Rate of 4.5, for example, sets MinRate, MaxRate and AvgRate all to 4.5.
				item.MinRate = item.MaxRate = item.AvgRate = this.DatabaseFunctions.GetFloat(reader, "Rate");
			}
			item.Total = this.DatabaseFunctions.GetFloat(reader, "Total");
			item.RawStatus = this.DatabaseFunctions.GetFloat(reader, "RawStatus");
			item.Status = this.DatabaseFunctions.GetString(reader, "Status");
			item.RowID = this.DatabaseFunctions.GetString(reader, "RowID");
			return item;
		}
	}
}
