/*
 * Declares one call that records an event for a node and network object.
 */
using System.Data.SqlClient;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface IEventsDAL
    {
        void InsertEvent(int networkNode, int netObjectID, string netObjectType, int eventType, string message);
    }
}
