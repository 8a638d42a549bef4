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
		/// Typed readers for one column of the current row, by ordinal or by column name.
		/// </summary>
		long GetLong(IDataReader reader, int fieldNum);
		string GetString(IDataReader reader, int fieldNum);
		int GetInt32(IDataReader reader, int fieldNum);
		/// <summary>
		/// Lets a database null come back as null instead of a value.
		/// </summary>
		int? GetNullableInt32(IDataReader reader, int fieldNum);
		DateTime GetDateTime(IDataReader reader, int fieldNum);
		Guid GetGuid(IDataReader reader, int fieldNum);
		/// <summary>
		/// Name-based overloads look the column up by name, so they keep working when column order
		/// changes.
		/// </summary>
		int GetInt32(IDataReader reader, string p);
		string GetString(IDataReader reader, string p);
		bool GetBoolean(IDataReader reader, string p);
		Guid GetGuid(IDataReader reader, string p);
		DateTime GetDateTime(IDataReader reader, string p);
		Int16 GetInt16(IDataReader reader, int fieldNum);
		float GetFloat(IDataReader reader, int fieldNum);
		bool GetBoolean(IDataReader reader, int fieldNum);
        double GetDouble(IDataReader reader, int fieldNum);

		// Database connection
        SqlConnection OpenNewDatabaseConnection();
		float GetFloat(IDataReader reader, string p);
		byte GetByte(IDataReader reader, string p);
		
	}
}
