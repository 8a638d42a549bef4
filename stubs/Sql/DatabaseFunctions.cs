// Stand-in for the platform's DatabaseFunctions: typed reads of reader columns with the
// platform's defaults for NULL, and connections to the SQL Server stand-in's TDS listener.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace ValteMex.Orion.Common
{
    /// <summary>
    /// Reads one column of a reader's current row, by ordinal or by name, as the asked type. NULL
    /// reads as 0, false, null (string), Guid.Empty or DateTime.MinValue; a value that does not
    /// convert throws InvalidCastException.
    /// </summary>
    public static class DatabaseFunctions
    {
        public static long GetLong(IDataReader reader, int fieldNum)
        {
            return (long)Get(reader, fieldNum, 0L, typeof(long));
        }

        public static string GetString(IDataReader reader, int fieldNum)
        {
            return (string)Get(reader, fieldNum, null, typeof(string));
        }

        public static int GetInt32(IDataReader reader, int fieldNum)
        {
            return (int)Get(reader, fieldNum, 0, typeof(int));
        }

        public static int? GetNullableInt32(IDataReader reader, int fieldNum)
        {
            return reader.IsDBNull(fieldNum) ? (int?)null : GetInt32(reader, fieldNum);
        }

        public static DateTime GetDateTime(IDataReader reader, int fieldNum)
        {
            return (DateTime)Get(reader, fieldNum, DateTime.MinValue, typeof(DateTime));
        }

        public static Guid GetGuid(IDataReader reader, int fieldNum)
        {
            return (Guid)Get(reader, fieldNum, Guid.Empty, typeof(Guid));
        }

        public static short GetInt16(IDataReader reader, int fieldNum)
        {
            return (short)Get(reader, fieldNum, (short)0, typeof(short));
        }

        public static float GetFloat(IDataReader reader, int fieldNum)
        {
            return (float)Get(reader, fieldNum, 0f, typeof(float));
        }

        public static bool GetBoolean(IDataReader reader, int fieldNum)
        {
            return (bool)Get(reader, fieldNum, false, typeof(bool));
        }

        public static double GetDouble(IDataReader reader, int fieldNum)
        {
            return (double)Get(reader, fieldNum, 0d, typeof(double));
        }

        public static int GetInt32(IDataReader reader, string name)
        {
            return GetInt32(reader, reader.GetOrdinal(name));
        }

        public static string GetString(IDataReader reader, string name)
        {
            return GetString(reader, reader.GetOrdinal(name));
        }

        public static bool GetBoolean(IDataReader reader, string name)
        {
            return GetBoolean(reader, reader.GetOrdinal(name));
        }

        public static Guid GetGuid(IDataReader reader, string name)
        {
            return GetGuid(reader, reader.GetOrdinal(name));
        }

        public static DateTime GetDateTime(IDataReader reader, string name)
        {
            return GetDateTime(reader, reader.GetOrdinal(name));
        }

        public static float GetFloat(IDataReader reader, string name)
        {
            return GetFloat(reader, reader.GetOrdinal(name));
        }

        public static byte GetByte(IDataReader reader, string name)
        {
            return (byte)Get(reader, reader.GetOrdinal(name), (byte)0, typeof(byte));
        }

        /// <summary>
        /// An open connection to the SQL Server stand-in; a transaction begun on it wraps what
        /// SqlHelper runs with it.
        /// </summary>
        public static SqlConnection OpenNewDatabaseConnection()
        {
            var connection = (SqlConnection)CreateConnection();
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A connection (not yet open) to the SQL Server stand-in.
        /// </summary>
        public static IDbConnection CreateConnection()
        {
            return new SqlConnection(TdsStandInListener.ConnectionString);
        }

        private static object Get(IDataReader reader, int fieldNum, object nullValue, Type type)
        {
            object value = reader.GetValue(fieldNum);
            if (value == null || value is DBNull)
            {
                return nullValue;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            try
            {
                if (type == typeof(Guid))
                {
                    return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
                }
                return type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new InvalidCastException("Column " + reader.GetName(fieldNum) + " holds " + value + ", which is not a " + type.Name + ".", e);
            }
        }
    }
}
