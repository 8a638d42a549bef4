/*
 * Declares data access for network interfaces: creating, inserting, updating and deleting them,
 * reading them by id, node, node list or subtype, bulk-setting the polling interval for an engine,
 * and recomputing a node's child status. Related event, database, SQL and custom poller DAL
 * objects are exposed as settable properties.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Common;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.NPM.Common;
using ValteMex.Orion.Core.Common;

namespace ValteMex.NPM.BusinessLayer
{
    public interface IInterfaceDAL
    {
        IEventsDAL EventsDAL { get; set; }
        IDatabaseFunctions DatabaseFunctions { get; set; }
        ISqlHelper SqlHelper { get; set; }
        ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        void RecomputeNodeChildStatus(int nodeID);
        void BulkUpdateInterfacePollingInterval(int pollInterval, int engineId);
        int CreateNewInterface(Interface _interface);
        /// <summary>
        /// One overload takes a flag for checking whether the interface already exists, while
        /// InsertInterface takes the check as a query string.
        /// </summary>
        int CreateNewInterface(Interface _interface, bool checkIfAlreadyExists);
        int InsertInterface(Interface _interface, string checkQuery);
        void DeleteInterface(Interface _interface);
        void DeleteInterface(int interfaceId);
        Orion.Core.Common.Models.Interface GetNpmInterface(int interfaceID);
        /// <summary>
        /// Marked obsolete in favour of GetNpmInterface, which returns the Orion core model rather
        /// than the NPM common model.
        /// </summary>
        [Obsolete("Use GetNpmInterface")]
        NPM.Common.Models.Interface GetInterface(int interfaceID);
        int GetInterfaceCount();
        Dictionary<string, object> GetInterfaceCustomProperties(int interfaceId, ICollection<string> properties);
        Interfaces GetInterfaces();
        Interfaces GetInterfacesByIds(int[] ids);
        IList<int> GetNodeInterfaceIndexes(int nodeID);
        IList<int> GetNodeInterfaceIndexesBySubType(int nodeID, int interfaceSubType);
        Interfaces GetNodeInterfaces(int nodeID);
        Interfaces GetNodeInterfacesBySubType(int nodeID, int interfaceSubType);
        Interfaces GetNodesInterfaces(IEnumerable<int> nodeIDs);
        List<int> GetSortedInterfaceIDs(int nodeID);
        void UpdateInterface(Interface _interface);
    }
}
