/*
 * Declares typed accessors that read one column of the current IDataReader row, by ordinal or by
 * column name, plus a method that hands out a new SqlConnection.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace ValteMex.NPM.BusinessLayer.DAL
{

	/// <summary>
	/// Interface contract for implementors of the IDatabaseFunctions interface.
	/// </summary>
	public interface IDatabaseFunctions
	{
		/// <summary>
		/// Ordinal overloads take the zero-based field position that IDataReader uses.
		/// </summary>
		long GetLong(IDataReader reader, int fieldNum);
		string GetString(IDataReader reader, int fieldNum);
		int GetInt32(IDataReader reader, int fieldNum);
		/// <summary>
		/// Only this accessor has a nullable return type, so it is the one that can hand a missing
		/// column value back as null.
		/// </summary>
		int? GetNullableInt32(IDataReader reader, int fieldNum);
		DateTime GetDateTime(IDataReader reader, int fieldNum);
		Guid GetGuid(IDataReader reader, int fieldNum);
		int GetInt32(IDataReader reader, string columnName);
		string GetString(IDataReader reader, string columnName);
		bool GetBoolean(IDataReader reader, string columnName);
		Guid GetGuid(IDataReader reader, string columnName);
		DateTime GetDateTime(IDataReader reader, string columnName);
		Int16 GetInt16(IDataReader reader, int fieldNum);
		float GetFloat(IDataReader reader, int fieldNum);
		bool GetBoolean(IDataReader reader, int fieldNum);
        double GetDouble(IDataReader reader, int fieldNum);

		// Database connection
        SqlConnection OpenNewDatabaseConnection();
		float GetFloat(IDataReader reader, string columnName);
		byte GetByte(IDataReader reader, string columnName);
		
	}
}
