/*
 * Implements ISqlHelper by forwarding every call, with its arguments unchanged, to the matching
 * static SqlHelper method and returning whatever that method returns. The class holds no state.
 * Callers build a command with GetTextCommand or GetStoredProcCommand, then pass it to one of the
 * Execute methods.
 */
using ValteMex.Orion.Common;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    /// <summary>
    /// Code written against ISqlHelper can be given this class to reach the static helper, or
    /// another ISqlHelper implementation in its place.
    /// </summary>
    public class SqlHelperStub : ISqlHelper
    {
            
        public System.Data.IDataReader ExecuteReader(System.Data.SqlClient.SqlCommand command)
        {
            return SqlHelper.ExecuteReader(command);
        }

        public System.Data.SqlClient.SqlCommand GetTextCommand(string sql)
        {
            return SqlHelper.GetTextCommand(sql);
        }

        public int ExecuteNonQuery(System.Data.SqlClient.SqlCommand command)
        {
            return SqlHelper.ExecuteNonQuery(command);
        }

        public System.Data.DataTable ExecuteDataTable(System.Data.SqlClient.SqlCommand command)
        {
            return SqlHelper.ExecuteDataTable(command);
        }

        public object ExecuteScalar(System.Data.SqlClient.SqlCommand command)
        {
            return SqlHelper.ExecuteScalar(command);
        }

        public System.Data.SqlClient.SqlCommand GetStoredProcCommand(string procedureName)
        {
            return SqlHelper.GetStoredProcCommand(procedureName);
        }

        public System.Data.DataSet ExecuteDataSet(System.Data.SqlClient.SqlCommand command)
        {
            return SqlHelper.ExecuteDataSet(command);
        }

        /// <summary>
        /// Unlike the single-argument overload, this one runs on the caller's connection and
        /// transaction and returns nothing, so the caller gets no row count back here.
        /// </summary>
        public void ExecuteNonQuery(System.Data.SqlClient.SqlCommand command, System.Data.SqlClient.SqlConnection connection, System.Data.SqlClient.SqlTransaction transaction)
        {
            SqlHelper.ExecuteNonQuery(command, connection, transaction);
        }

        public void ExecuteBulkCopy(string tableName, System.Data.DataTable table, System.Data.SqlClient.SqlConnection connection, System.Data.SqlClient.SqlTransaction transaction)
        {
            SqlHelper.ExecuteBulkCopy(tableName, table, connection, transaction);
        }

        /// <summary>
        /// This overload passes no connection or transaction, so which connection is used is left
        /// to SqlHelper.
        /// </summary>
        public void ExecuteBulkCopy(string tableName, System.Data.DataTable table)
        {
            SqlHelper.ExecuteBulkCopy(tableName, table);
        }

        public bool ExecuteExists(string sqlCommandText)
        {
            return SqlHelper.ExecuteExists(sqlCommandText);
        }

        /// <summary>
        /// A call with no extra arguments still passes an empty array, never null.
        /// </summary>
        public bool ExecuteExistsParams(string sqlCommandText, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            return SqlHelper.ExecuteExistsParams(sqlCommandText, parameters);
        }
    }
}
