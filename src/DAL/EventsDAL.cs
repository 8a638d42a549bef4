/*
 * Inserts one row into the Events table for each InsertEvent call, through the injected SqlHelper.
 */
using System.Data.SqlClient;
using Unity;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    /// <summary>
    /// Writes events into the Events table.
    /// </summary>
    public class EventsDAL : IEventsDAL
    {
        /// <summary>
        /// Set by Unity property injection when the container builds the object; an EventsDAL
        /// created with new has no SqlHelper.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper { get; set; }

        /// <summary>
        /// Writes the event with the time of writing.
        /// </summary>
        public void InsertEvent(int networkNode, int netObjectID, string netObjectType, int eventType, string message)
        {
            // EventTime comes from the database server's GETDATE(), not the caller's clock, and
            // each event is written unacknowledged.
            const string sql = @"INSERT INTO Events (EventTime, NetworkNode, NetObjectID, NetObjectType, EventType, Message, Acknowledged)
VALUES (GETDATE(), @NetworkNode, @NetObjectID, @NetObjectType, @EventType, @Message, 0)";
            // The using block disposes the command once ExecuteNonQuery returns.
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@NetworkNode", networkNode);
                cmd.Parameters.AddWithValue("@NetObjectID", netObjectID);
                cmd.Parameters.AddWithValue("@NetObjectType", netObjectType);
                cmd.Parameters.AddWithValue("@EventType", eventType);
                cmd.Parameters.AddWithValue("@Message", message);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }
    }
}
