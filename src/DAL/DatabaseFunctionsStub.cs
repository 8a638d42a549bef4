/*
 * Adapts the static DatabaseFunctions readers to the IDatabaseFunctions interface, so that code
 * such as NPMPollerDAL can receive them as an injected instance and another implementation can be
 * put in their place. Each method passes its arguments unchanged to the static method of the same
 * name and returns that result. The class keeps no state, so one instance can be shared freely.
 * Overloads read a column either by ordinal or by column name. Handling of DBNull and of type
 * conversion is left entirely to the static helpers.
 */
#region

using System;
using System.Data;
using System.Data.SqlClient;

using ValteMex.Orion.Common;

#endregion

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class DatabaseFunctionsStub : IDatabaseFunctions
    {
        #region IDatabaseFunctions Members

        public long GetLong(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetLong(reader, fieldNum);
        }

        public string GetString(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetString(reader, fieldNum);
        }

        public int GetInt32(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetInt32(reader, fieldNum);
        }

        /// <summary>
        /// Nullable counterpart of GetInt32. Whether a DBNull column becomes null is decided by the
        /// static helper.
        /// </summary>
        public int? GetNullableInt32(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetNullableInt32(reader, fieldNum);
        }


        public DateTime GetDateTime(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetDateTime(reader, fieldNum);
        }

        public Guid GetGuid(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetGuid(reader, fieldNum);
        }

        /// <summary>
        /// The name-based overloads take a column name instead of an ordinal. The static helper
        /// finds the field for that name.
        /// </summary>
        public int GetInt32(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetInt32(reader, columnName);
        }

        public string GetString(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetString(reader, columnName);
        }

        public bool GetBoolean(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetBoolean(reader, columnName);
        }

        public Guid GetGuid(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetGuid(reader, columnName);
        }

        public DateTime GetDateTime(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetDateTime(reader, columnName);
        }

        public short GetInt16(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetInt16(reader, fieldNum);
        }

        public float GetFloat(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetFloat(reader, fieldNum);
        }

        public bool GetBoolean(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetBoolean(reader, fieldNum);
        }

        public double GetDouble(IDataReader reader, int fieldNum)
        {
            return DatabaseFunctions.GetDouble(reader, fieldNum);
        }
#pragma warning disable 612,618
        [Obsolete]
        public SqlConnection OpenNewDatabaseConnection()
        {
            return DatabaseFunctions.OpenNewDatabaseConnection();
        }
#pragma warning restore 612,618

        #endregion



        #region IDatabaseFunctions Members


        /// <summary>
        /// This region adds the name-based float and byte readers. They forward in the same way as
        /// the members above.
        /// </summary>
        public float GetFloat(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetFloat(reader, columnName);
        }

        public byte GetByte(IDataReader reader, string columnName)
        {
            return DatabaseFunctions.GetByte(reader, columnName);
        }
        #endregion
    }
}
