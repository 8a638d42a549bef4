// Stand-in for the platform's SqlHelper: builds SqlCommand objects and runs their T-SQL on the
// SQL Server stand-in (a SQLite database, see SqlStandInDatabase and TSqlBatch).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using Mono.Data.Sqlite;

namespace ValteMex.Orion.Common
{
    /// <summary>
    /// Runs SqlCommand objects (text or stored procedure, with their parameters) on the SQL Server
    /// stand-in. Without a connection each call runs on a connection of its own; the overloads
    /// that take a connection and transaction run in that connection's transaction.
    /// </summary>
    public static class SqlHelper
    {
        public static SqlCommand GetTextCommand(string sql)
        {
            return new SqlCommand(sql) { CommandType = CommandType.Text };
        }

        public static SqlCommand GetStoredProcCommand(string procedureName)
        {
            return new SqlCommand(procedureName) { CommandType = CommandType.StoredProcedure };
        }

        /// <summary>
        /// A reader over every result set of the command, read in full before it returns.
        /// </summary>
        public static IDataReader ExecuteReader(SqlCommand command)
        {
            int affected;
            List<DataTable> tables = Run(command, null, out affected);
            return new DataTableReader(tables.Count > 0 ? tables.ToArray() : new[] { new DataTable() });
        }

        /// <summary>
        /// Returns the number of rows the batch's INSERT, UPDATE and DELETE statements changed,
        /// -1 when it has none.
        /// </summary>
        public static int ExecuteNonQuery(SqlCommand command)
        {
            int affected;
            Run(command, null, out affected);
            return affected;
        }

        /// <summary>
        /// The first column of the first row of the first result set; null when there is no row.
        /// </summary>
        public static object ExecuteScalar(SqlCommand command)
        {
            int affected;
            List<DataTable> tables = Run(command, null, out affected);
            return tables.Count > 0 && tables[0].Rows.Count > 0 && tables[0].Columns.Count > 0 ? tables[0].Rows[0][0] : null;
        }

        /// <summary>
        /// The first result set; an empty table when there is none.
        /// </summary>
        public static DataTable ExecuteDataTable(SqlCommand command)
        {
            int affected;
            List<DataTable> tables = Run(command, null, out affected);
            return tables.Count > 0 ? tables[0] : new DataTable();
        }

        /// <summary>
        /// One table per result set, named Table, Table1, Table2... as a data adapter names them.
        /// </summary>
        public static DataSet ExecuteDataSet(SqlCommand command)
        {
            int affected;
            var set = new DataSet();
            foreach (DataTable table in Run(command, null, out affected))
            {
                table.TableName = set.Tables.Count == 0 ? "Table" : "Table" + set.Tables.Count;
                set.Tables.Add(table);
            }
            return set;
        }

        /// <summary>
        /// Runs the command in the transaction of a connection opened on the stand-in; it is
        /// committed or rolled back with the transaction.
        /// </summary>
        public static void ExecuteNonQuery(SqlCommand command, SqlConnection connection, SqlTransaction transaction)
        {
            int affected;
            Run(command, TdsStandInListener.Find(connection), out affected);
        }

        /// <summary>
        /// Inserts every row of the table into the named table, matching columns by name; a null
        /// value takes the column's default, as a bulk copy does.
        /// </summary>
        public static void ExecuteBulkCopy(string tableName, DataTable table)
        {
            using (SqliteConnection connection = SqlStandInDatabase.Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                BulkCopy(connection, transaction, tableName, table);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Same as the overload above, in the transaction of a connection opened on the stand-in.
        /// </summary>
        public static void ExecuteBulkCopy(string tableName, DataTable table, SqlConnection connection, SqlTransaction transaction)
        {
            TdsStandInListener.Session session = TdsStandInListener.Find(connection);
            lock (session)
            {
                BulkCopy(session.Open(), session.Transaction, tableName, table);
            }
        }

        public static bool ExecuteExists(string sql)
        {
            return ExecuteExistsParams(sql);
        }

        /// <summary>
        /// Whether the query returns at least one row.
        /// </summary>
        public static bool ExecuteExistsParams(string sql, params SqlParameter[] parameters)
        {
            using (SqlCommand command = GetTextCommand(sql))
            {
                command.Parameters.AddRange(parameters ?? new SqlParameter[0]);
                int affected;
                List<DataTable> tables = Run(command, null, out affected);
                command.Parameters.Clear();
                return tables.Count > 0 && tables[0].Rows.Count > 0;
            }
        }

        private static List<DataTable> Run(SqlCommand command, TdsStandInListener.Session session, out int affected)
        {
            bool procedure = command.CommandType == CommandType.StoredProcedure;
            var parameters = command.Parameters.Cast<SqlParameter>().Select(p => new KeyValuePair<string, object>(p.ParameterName, Value(p))).ToList();
            if (session != null)
            {
                lock (session)
                {
                    return TSqlBatch.Run(session.Open(), session.Transaction, command.CommandText, procedure, parameters, out affected);
                }
            }
            using (SqliteConnection connection = SqlStandInDatabase.Open())
            {
                return TSqlBatch.Run(connection, null, command.CommandText, procedure, parameters, out affected);
            }
        }

        /// <summary>
        /// As SQL Server, refuses a datetime value outside 1753 to 9999 (SqlDateTime overflow).
        /// </summary>
        private static object Value(SqlParameter parameter)
        {
            if (parameter.SqlDbType == SqlDbType.DateTime && parameter.Value is DateTime)
                new SqlDateTime((DateTime)parameter.Value);
            return parameter.Value;
        }

        private static void BulkCopy(SqliteConnection connection, SqliteTransaction transaction, string tableName, DataTable table)
        {
            string name = "[" + tableName.Replace("dbo.", string.Empty).Trim('[', ']') + "]";
            foreach (DataRow row in table.Rows)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    var columns = table.Columns.Cast<DataColumn>().Where(c => !(row[c] is DBNull)).ToList();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@p" + i, SqlStandInDatabase.ToSqlite(row[columns[i]])));
                    }
                    command.CommandText = columns.Count == 0 ? "INSERT INTO " + name + " DEFAULT VALUES"
                        : "INSERT INTO " + name + " (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]")) + ") VALUES ("
                          + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
