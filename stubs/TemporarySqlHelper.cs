// Temporary placeholder until stubs/Sql exists (removed then by the csproj condition).
using System;
using System.Data;
using System.Data.SqlClient;

namespace ValteMex.Orion.Common
{
    public static class SqlHelper
    {
        public static SqlCommand GetTextCommand(string sql) { throw new NotImplementedException("SQL Server stand-in"); }
        public static SqlCommand GetStoredProcCommand(string name) { throw new NotImplementedException("SQL Server stand-in"); }
        public static IDataReader ExecuteReader(SqlCommand command) { throw new NotImplementedException("SQL Server stand-in"); }
        public static int ExecuteNonQuery(SqlCommand command) { throw new NotImplementedException("SQL Server stand-in"); }
        public static void ExecuteNonQuery(SqlCommand command, SqlConnection connection, SqlTransaction transaction) { throw new NotImplementedException("SQL Server stand-in"); }
        public static object ExecuteScalar(SqlCommand command) { throw new NotImplementedException("SQL Server stand-in"); }
        public static DataTable ExecuteDataTable(SqlCommand command) { throw new NotImplementedException("SQL Server stand-in"); }
        public static DataSet ExecuteDataSet(SqlCommand command) { throw new NotImplementedException("SQL Server stand-in"); }
        public static void ExecuteBulkCopy(string table, DataTable data) { throw new NotImplementedException("SQL Server stand-in"); }
        public static void ExecuteBulkCopy(string table, DataTable data, SqlConnection connection, SqlTransaction transaction) { throw new NotImplementedException("SQL Server stand-in"); }
        public static bool ExecuteExists(string sql) { throw new NotImplementedException("SQL Server stand-in"); }
        public static bool ExecuteExistsParams(string sql, params SqlParameter[] parameters) { throw new NotImplementedException("SQL Server stand-in"); }
    }

    public static class DatabaseFunctions
    {
        public static long GetLong(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static string GetString(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static int GetInt32(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static int? GetNullableInt32(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static DateTime GetDateTime(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static Guid GetGuid(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static short GetInt16(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static float GetFloat(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static bool GetBoolean(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static double GetDouble(IDataReader r, int i) { throw new NotImplementedException("SQL Server stand-in"); }
        public static int GetInt32(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static string GetString(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static bool GetBoolean(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static Guid GetGuid(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static DateTime GetDateTime(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static float GetFloat(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static byte GetByte(IDataReader r, string n) { throw new NotImplementedException("SQL Server stand-in"); }
        public static SqlConnection OpenNewDatabaseConnection() { throw new NotImplementedException("SQL Server stand-in"); }
        public static IDbConnection CreateConnection() { throw new NotImplementedException("SQL Server stand-in"); }
    }
}
