/*
 * Keeps NPM data for Orion nodes. It loads a node row with interface and volume options,
 * soft-deletes NPM_NODES rows, checks a node for wireless or EnergyWise pollers, and reads or sets
 * the EnergyWise level of an interface entity. Instance methods use the SqlHelper and NodeDAL that
 * Unity injects through the Dependency properties. The two static EnergyWise methods call the
 * static ValteMex.Orion.Common.SqlHelper instead.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using ValteMex.Logging;
using ValteMex.NPM.BusinessLayer.DAL;
using Unity;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.NPM.Common.Enums;

namespace ValteMex.NPM.BusinessLayer
{
    public class NPMNodeDAL : INPMNodeDAL
    {
        ISqlHelper sqlHelper;

        /// <summary>
        /// Unity sets this through property injection; until it does, the field is null and every
        /// instance query method fails.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        INodeDAL nodeDAL;
        [Dependency]
        public INodeDAL NodeDAL
        {
            get { return nodeDAL; }
            set { nodeDAL = value; }
        }

        public void RescheduleNPMNodeJob(Node node)
        {
        }

        public void UpdateNPMNode(Node node)
        {
        }

        public void DeleteNPMNode(Node node)
        {
            DeleteNPMNode(node.ID);
        }

        public void DeleteNPMNodes(int[] nodeIds)
        {
            // Runs one UPDATE per id. An empty array does nothing, and a repeated id matches no
            // rows the second time because its RowStatus is already 2.
            foreach (int nodeId in nodeIds)
                DeleteNPMNode(nodeId);
        }

        public Node GetNPMNodeWithOptions(int nodeID, bool includeInterfaces, bool includeVolumes)
        {
            string nodeSql = @"SELECT dbo.[Nodes].* FROM dbo.[Nodes] WITH(NOLOCK)  WHERE dbo.[Nodes].NodeID = @NodeId";

            var nodeParams = new SqlParameter[]{ new SqlParameter("@NodeId", nodeID) };

            // The two flags go to NodeDAL.CreateNode as its extra parameters; a null result is
            // reported below as a missing node.
            Node result = ValteMex.Orion.Core.Common.Models.Nodes.GetCollectionItem<Nodes, bool>(
                new Collection<int, Node>.CreateElementWithParams<bool>(NodeDAL.CreateNode),
                nodeSql, nodeParams, new bool[] { includeInterfaces, includeVolumes });

            if (result != null)
            {
                return result; 
            }
            throw new ArgumentOutOfRangeException("nodeId", string.Format("Node Id {0} does not exist", nodeID));
        }

        public static bool IsEWEntity(Interface _interface, out long recordID)
        { 
            // The LEFT JOIN acts as an inner join because the WHERE clause tests nod.RowStatus, so
            // entities of soft-deleted NPM nodes are never found.
            var sql =
@"SELECT  tbl.RecordID
FROM NPM_NV_EW_ENTITY AS tbl WITH(NOLOCK)  
LEFT JOIN NPM_NODES nod WITH(NOLOCK) ON (nod.ID = tbl.NPMNodeID) 
WHERE (nod.RowStatus=0) AND (nod.OrionNodeID=@NodeID) 
AND(tbl.InterfaceIndex=@InterfaceIndex)";

            var cmd = ValteMex.Orion.Common.SqlHelper.GetTextCommand(sql); 
            cmd.Parameters.AddWithValue("@NodeID", _interface.NodeID);
            cmd.Parameters.AddWithValue("@InterfaceIndex", _interface.InterfaceIndex);
            using (var rdr = ValteMex.Orion.Common.SqlHelper.ExecuteReader(cmd))
            {
                // Returns on the first row, so if several entities match, only the first RecordID
                // is reported; GetInt64 expects a bigint column.
                while (rdr.Read())
                {
                    recordID = rdr.GetInt64(0);
                    return true;
                }
            }
            // An out parameter must be assigned on every path, so 0 goes with false.
            recordID = 0;
            return false;
        }


        internal static void UpdateEWEntityPowerLevel(Interface _interface, EnergyWiseLevel level)
        {
            // For example, a level whose enum value is 2 is written as 3.
            int ewLevel = ((int)level + 1); // db EW levels are 0 based

            // The filter matches IsEWEntity's, so only entities of nodes whose RowStatus is 0 are
            // updated.
            var sql =
            @"UPDATE tbl SET tbl.EnergyWiseCurrentLevel=@Level 
            FROM NPM_NV_EW_ENTITY tbl
            LEFT JOIN NPM_NODES nod ON (nod.ID = tbl.NPMNodeID) 
            WHERE (nod.RowStatus=0) AND (nod.OrionNodeID=@NodeID) AND(tbl.InterfaceIndex=@InterfaceIndex)";

            using (var cmd = ValteMex.Orion.Common.SqlHelper.GetTextCommand(sql)) 
            {
                cmd.Parameters.AddWithValue("@NodeID", _interface.NodeID);
                cmd.Parameters.AddWithValue("@InterfaceIndex", _interface.InterfaceIndex);
                cmd.Parameters.AddWithValue("@Level", ewLevel);
                ValteMex.Orion.Common.SqlHelper.ExecuteNonQuery(cmd);                
            }
        }



        public Boolean IsWLPollingEnabled(int nodeID)
        {
            // LIKE with a trailing % matches any poller type that begins with N.Wireless.
            return IsPollingEnabled(nodeID, "N.Wireless%");
        }


        public Boolean IsEWPollingEnabled(int nodeID)
        {
            return IsPollingEnabled(nodeID, "N.EnergyWise%");
        }

        private Boolean IsPollingEnabled(int nodeID,string pollerTypePattern)
        {
            var sql = @"SELECT PollerID from Pollers WHERE PollerType LIKE @pollerTypePattern AND NetObjectID = @nodeID AND NetObjectType = 'N'";
            using(var cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@nodeID", nodeID);
                cmd.Parameters.AddWithValue("@pollerTypePattern",pollerTypePattern);

                var result = SqlHelper.ExecuteScalar(cmd);

                // ExecuteScalar gives null when no row matches, so any matching poller counts as
                // enabled.
                return result != null;
            }
        }

        public void DeleteNPMNode(int nodeID)
        {
            // A soft delete, matched by OrionNodeID rather than NPM_NODES.ID. Only active rows
            // move from 0 to 2, so calling it again changes nothing.
            var sql = @"UPDATE NPM_NODES SET RowStatus = 2 WHERE OrionNodeID = @NodeID AND RowStatus = 0";

            using (var cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@NodeID", nodeID);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }
    }
}
