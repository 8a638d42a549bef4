/*
 * Declares helpers that create text or stored-procedure SqlCommands and run them as readers,
 * scalars, row counts, DataTables or DataSets, plus bulk copies and existence checks.
 */
using System.Data;
using System.Data.SqlClient;

namespace ValteMex.NPM.BusinessLayer.DAL
{

	public interface ISqlHelper
	{
        IDataReader ExecuteReader(SqlCommand command);

        SqlCommand GetTextCommand(string sql);

        int ExecuteNonQuery(SqlCommand command);

        DataTable ExecuteDataTable(SqlCommand command);

        object ExecuteScalar(SqlCommand command);

        SqlCommand GetStoredProcCommand(string procedureName);

        DataSet ExecuteDataSet(SqlCommand command);
	    /// <summary>
	    /// This overload and one bulk copy overload take the caller's connection and transaction,
	    /// so several writes can share one transaction.
	    /// </summary>
	    void ExecuteNonQuery(SqlCommand command, SqlConnection connection, SqlTransaction transaction);

        void ExecuteBulkCopy(string tableName, DataTable table, SqlConnection connection, SqlTransaction transaction);
        void ExecuteBulkCopy(string tableName, DataTable table);
        bool ExecuteExists(string sqlCommandText);
        bool ExecuteExistsParams(string sqlCommandText, params SqlParameter[] parameters);
    }
}
