using System;
using System.Data;
using ValteMex.NPM.BusinessLayer.DAL;
using System.Collections.Generic;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Contract for Fiber Channel Data Access Layer.
    /// </summary>
    public interface IFiberChannelDAL
    {
        /// <summary>
        /// Dependency properties used for database access.
        /// </summary>
        ISqlHelper SqlHelper { get; set; }
        IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// Collects the traffic and error satistics for VSANs on VSPHERE
        /// </summary>
        /// <remarks>For private use only!</remarks>
        void CollectVSANsErrorStatistics();

        /// <summary>
        /// Collects the VSAN traffic and error statistics that are available for monitoring
        /// </summary>
        /// <remarks>For private use only!</remarks>
        void CollectVSANsTrafficStatistics();

        /// <summary>
        /// Updates the FC pollers
        /// </summary>
        /// <param name="nodeID">Database identifier of the node</param>
        void UpdateNPMPollers(Nullable<int> nodeID);

        /// <summary>
        /// Deletes the orphaned data (that has no matching parent data)
        /// </summary>
        void DeleteOrphans();

        /// <summary>
        /// Returns the active VSAN alerts. A null vsanID is accepted; the flag decides whether
        /// acknowledged alerts are included.
        /// </summary>
        DataTable GetActiveVSANAlertsTable(Nullable<int> vsanID, bool showAcknowledgedAlerts);

        /// <summary>
        /// Gets the FC port.
        /// </summary>
        /// <param name="nodeID">Database identifier of the node where the port is on</param>
        /// <param name="index">The index of the port inside the unit (usually an SNMP index)</param>
        /// <returns></returns>
        ValteMex.NPM.Common.Models.FCPort GetFCPort(int nodeID, int index);
        /// <summary>
        /// Gets the FC ports on a node
        /// </summary>
        /// <param name="nodeID">Database identifier of the node</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCPort> GetFCPorts(int nodeID);

        /// <summary>
        /// Gets the FC ports on a unit
        /// </summary>
        /// <param name="unitID">Database identifier of the FC unit</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCPort> GetFCPorts(long unitID);

        /// <summary>
        /// Gets the revisions of the FC entity.
        /// </summary>
        /// <param name="nodeID">Database identifier of the node</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCRevision> GetFCRevisions(int nodeID);

        /// <summary>
        /// Gets the revisions of the FC entity.
        /// </summary>
        /// <param name="unitID">Database identifier of the FC unit</param> 
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCRevision> GetFCRevisions(long unitID);

        /// <summary>
        /// Gets the FC sensors on a node
        /// </summary>
        /// <param name="nodeID">Database identifier of the node</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCSensor> GetFCSensors(int nodeID);
        /// <summary>
        /// Gets the FC sensors on a unit
        /// </summary>
        /// <param name="unitID">Database identifier of the FC unit</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCSensor> GetFCSensors(long unitID);

        /// <summary>
        /// Gets the FC unit.
        /// </summary>
        /// <param name="nodeID">Database identifier of the node where the unit is on</param>
        /// <param name="connUnitID">The Conn Unit ID of the unit (usually an SNMP index)</param>
        /// <returns></returns>
        ValteMex.NPM.Common.Models.FCUnit GetFCUnit(int nodeID, string connUnitID);
        /// <summary>
        /// Gets the FC unit.
        /// </summary>
        /// <param name="id">Database identifier of the unit</param>
        /// <returns></returns>
        ValteMex.NPM.Common.Models.FCUnit GetFCUnit(Int64 id);
        /// <summary>
        /// Gets the FC units on a node
        /// </summary>
        /// <param name="nodeID">Database identifier of the node</param>
        /// <returns></returns>
        List<ValteMex.NPM.Common.Models.FCUnit> GetFCUnits(int nodeID);

        /// <summary>
        /// Returns events for the VSAN.
        /// </summary>
        /// <param name="netObjectID"></param>
        /// <param name="maxRecords"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetVSANEvents(int netObjectID, int maxRecords, DateTime fromDate, DateTime toDate, List<int> limitationIDs);

        /// <summary>
        /// Returns a summary table of VSAN events between fromDate and toDate, filtered by the
        /// limitation IDs.
        /// </summary>
        DataTable GetVSANEventsSummaryTable(int netObjectID, DateTime fromDate, DateTime toDate, List<int> limitationIDs);

        /// <summary>
        /// Returns the ports that a VSAN is passing through.
        /// </summary>
        /// <param name="vsanID"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetVSANMembers(int vsanID, List<int> limitationIDs);

        /// <summary>
        /// Gets a VSAN by the VSAN Id.
        /// </summary>
        /// <param name="vsanID"></param>
        /// <returns></returns>
        VSAN GetVSAN(int vsanID);
        /// <summary>
        /// Gets all VSANs from CiscoMDSVsanTable
        /// </summary>
        /// <returns></returns>
        List<VSAN> GetVSANs();

        /// <summary>
        /// Gets VSANs applicable for given node.
        /// </summary>
        /// <param name="nodeID">Node ID</param>
        /// <returns></returns>
        List<VSAN> GetVSANs(int nodeID);
    }
}
