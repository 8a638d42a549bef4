/*
 * Reads custom poller parser rows from the CustomPollerParsers table: the full list, one row by
 * ID, a name for an ID, or an ID for a name. Unity property injection supplies the SQL helper that
 * builds and runs the commands and the database-functions object that reads typed column values.
 * Whole-row queries pass their reader to the private CreateCustomPollerParser mapper. The name and
 * ID lookups read a single column, return it as a string, and return an empty string when no row
 * matches.
 */
using System.Data;
using System.Data.SqlClient;
using Unity;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    class CustomPollerParserDAL : ICustomPollerParserDAL
    {
        private ISqlHelper sqlHelper;
        /// <summary>
        /// Unity sets this after construction because of the Dependency attribute; every query goes
        /// through it, so an instance created outside the container has no helper to call.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper 
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        private IDatabaseFunctions databaseFunctions;
        /// <summary>
        /// Only the row mapper uses this, to read each column by name as a typed value.
        /// </summary>
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }
        public CustomPollerParsers GetCustomPollerParsers()
        {
            // NOLOCK reads without taking shared locks, so rows that other transactions are still
            // changing can be returned.
            const string sql = @"SELECT * FROM CustomPollerParsers WITH(NOLOCK)";
            // The mapper is passed as a delegate, and FillCollection applies it to each row it
            // reads.
            return CustomPollerParsers.FillCollection<CustomPollerParsers>(CreateCustomPollerParser, sql);
        }

        public CustomPollerParser GetCustomPollerParser(int id)
        {
            const string sql = @"SELECT TOP 1 * FROM CustomPollerParsers WITH(NOLOCK) Where CustomPollerParserID = @CustomPollerParserID";
            using (SqlCommand sqlCommand = SqlHelper.GetTextCommand(sql))
            {
                sqlCommand.Parameters.AddWithValue("CustomPollerParserID", id);
                using (IDataReader reader = SqlHelper.ExecuteReader(sqlCommand))
                {
                    // An unknown ID gives null, not an exception, so callers must check the
                    // result.
                    if (!reader.Read())
                        return null;
                    return CreateCustomPollerParser(reader);
                }
            }
        }

        public string GetCustomPollerParserName(string customPollerParserID)
        {
            string parserName = string.Empty;
            const string sql = @"SELECT Name FROM CustomPollerParsers WITH(NOLOCK) WHERE CustomPollerParsers.CustomPollerParserID = @CustomPollerParserID";
            using (SqlCommand sqlCommand = SqlHelper.GetTextCommand(sql))
            {
                sqlCommand.Parameters.AddWithValue("CustomPollerParserID", customPollerParserID);
                using (IDataReader reader = SqlHelper.ExecuteReader(sqlCommand))
                {
                    // Each row overwrites the previous value, so if several rows match, the last
                    // one read wins.
                    while (reader.Read())
                    {
                        parserName = reader["Name"].ToString();
                    }
                }
            }

            return parserName;
        }

        public string GetCustomPollerParserId(string parserName)
        {
            string parserId = string.Empty;
            // Underscores are removed on both sides before the LIKE, so "My_Parser" matches a
            // stored "MyParser". A % in the argument still acts as a wildcard.
            const string sql = @"SELECT CustomPollerParserID FROM CustomPollerParsers WITH(NOLOCK) WHERE (REPLACE(CustomPollerParsers.Name, '_', '') Like REPLACE(@parserName, '_', ''))";
            using (SqlCommand sqlCommand = SqlHelper.GetTextCommand(sql))
            {
                sqlCommand.Parameters.AddWithValue("parserName", parserName);
                using (IDataReader reader = SqlHelper.ExecuteReader(sqlCommand))
                {
                    while (reader.Read())
                    {
                        // The ID is returned as text. With several matches, the last row read
                        // wins; with none, the result stays empty.
                        parserId = reader["CustomPollerParserID"].ToString();
                    }
                }
            }
            return parserId;
        }
        #region Element creation
        
        /// <summary>
        /// The reader must already be positioned on a row, and the query must return every column
        /// named here.
        /// </summary>
        private CustomPollerParser CreateCustomPollerParser(IDataReader reader)
        {
            return new CustomPollerParser
            {
                ID = DatabaseFunctions.GetInt32(reader, "CustomPollerParserID"),
                Name = DatabaseFunctions.GetString(reader, "Name"),
                Caption = DatabaseFunctions.GetString(reader, "Caption"),
                Description = DatabaseFunctions.GetString(reader, "Description"),
                SupportsRate = DatabaseFunctions.GetBoolean(reader, "SupportsRate"),
                SupportsCounter = DatabaseFunctions.GetBoolean(reader, "SupportsCounter"),
                SupportsStatus = DatabaseFunctions.GetBoolean(reader, "SupportsStatus"),
                AvailableForPublic = DatabaseFunctions.GetBoolean(reader, "AvailableForPublic")
            };
        }

       
        #endregion
    }
}
