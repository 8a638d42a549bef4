/*
 * Looks up which pollers are assigned to a network interface in the Pollers table, extending the
 * shared pollers data access class. GetPollersForInterfaceEx filters on NetObjectType and
 * NetObjectID and streams PollerAssignment records as the caller enumerates them. The obsolete
 * GetPollersForInterface matches the combined NetObject text instead, and builds a keyed Pollers
 * collection through CreatePoller. CreatePoller maps columns by name and accepts only three known
 * columns.
 */
using System;
using System.Collections.Generic;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.Common.Models;
using System.Data;
using System.Data.SqlClient;


namespace ValteMex.NPM.BusinessLayer
{
    using Unity;
    using global::ValteMex.Orion.Core.Common.Models;
    using global::ValteMex.Orion.Core.Common.DALs;

    class PollerDAL : PollersDAL, IPollerDAL
    {
        private ISqlHelper sqlHelper;
        /// <summary>
        /// Unity injects this. The query methods call it to build and run commands.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper 
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        private IDatabaseFunctions databaseFunctions;
        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }


        /// <summary>
        /// This is an iterator, so the command and reader are created only when enumeration starts.
        /// They are disposed when enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<PollerAssignment> GetPollersForInterfaceEx(int interfaceId)
        {

            // Every returned row has NetObjectType 'I', which is why the assignment below sets "I"
            // as a constant.
            string sql = @"SELECT p.PollerType, p.NetObjectID FROM Pollers p WITH(NOLOCK) WHERE NetObjectType = 'I' AND NetObjectID=@netObjectId";

            using (SqlCommand sqlCommand = SqlHelper.GetTextCommand(sql))
            {
                sqlCommand.Parameters.AddWithValue("@netObjectId", interfaceId);
                using (var reader = SqlHelper.ExecuteReader(sqlCommand))
                {
                    while (reader.Read())
                    {
                        // The ordinal reads rely on the column order in the SELECT: PollerType
                        // first, NetObjectID second.
                        string pollerType = reader.GetString(0);
                        int netObjectId = reader.GetInt32(1);

                        yield return new PollerAssignment()
                                {
                                    PollerType = pollerType, 
                                    NetObjectType = "I", 
                                    NetObjectID = netObjectId
                                };
                    }
                }
            }
        }

        [Obsolete("Use ICollection<PollerAssignment> GetPollersForInterfaceEx(int interfaceId);")]
        public Pollers GetPollersForInterface(int interfaceId)
        {
			var pollers = new Pollers();

		    string sql = "SELECT PollerID, PollerType, NetObject FROM Pollers WITH(NOLOCK) WHERE NetObject = @NetObject";
			var sqlCommand = SqlHelper.GetTextCommand(sql);
            // The key is the type letter, a colon and the ID, so interface 42 is looked up as
            // "I:42". The key is sent as VarChar(50).
            sqlCommand.Parameters.Add("@NetObject", SqlDbType.VarChar, 50).Value = "I:" + interfaceId;
			using (var reader = SqlHelper.ExecuteReader(sqlCommand))
			{
				while (reader.Read())
				{
					var poller = CreatePoller(reader);
					// The collection is keyed by each poller's PollerID.
					pollers.Add(poller.PollerID, poller);
				}
			}
			return pollers;
        }

        /// <summary>
        /// Columns are mapped by name, so their order does not matter. A column the query does not
        /// return keeps its default value on the poller.
        /// </summary>
        public Poller CreatePoller(IDataReader reader)
        {
            var poller = new Poller();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string field = reader.GetName(i);
                switch (field)
                {
                    case "PollerType": poller.PollerType = DatabaseFunctions.GetString(reader, i); break;
                    case "NetObject": poller.NetObject = DatabaseFunctions.GetString(reader, i); break;
                    case "PollerID": poller.PollerID = DatabaseFunctions.GetInt32(reader, i); break;
                    // Any other column aborts the whole mapping. A query that selects NetObjectID,
                    // like the one in GetPollersForInterfaceEx, therefore cannot be mapped here.
                    default: throw new ApplicationException("Couldn't create poller - unknown field.");
                }
            }
            return poller;
        }
    }
}
