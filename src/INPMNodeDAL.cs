/*
 * Declares NPM-specific node operations: deleting one or many nodes, loading a node with optional
 * interfaces and volumes, updating it, rescheduling its job and checking two polling flags.
 */
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    public interface INPMNodeDAL
    {
        INodeDAL NodeDAL { get; set; }
        ISqlHelper SqlHelper { get; set; }

        void DeleteNPMNode(Node node);
        void DeleteNPMNodes(int[] nodeIds);
        Node GetNPMNodeWithOptions(int nodeID, bool includeInterfaces, bool includeVolumes);
        void RescheduleNPMNodeJob(Node node);
        void UpdateNPMNode(Node node);
        bool IsWLPollingEnabled(int nodeID);
        bool IsEWPollingEnabled(int nodeID);
        void DeleteNPMNode(int nodeID);
    }
}
