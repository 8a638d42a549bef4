/*
 * Declares data access for UCS managers and their blades, chassis, fabrics, events, fans and power
 * supplies, with the credential manager, database functions, settings and SQL helper exposed as
 * settable properties. Lookups go by object id, node id or parent id.
 */
using System.Collections.Generic;
using System.Data;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface IUcsDAL
    {
        ICredentialManager CredentialManager { get; set; }
        IDatabaseFunctions DatabaseFunctions { get; set; }
        ISettingsDAL SettingsDAL { get; set; }
        ISqlHelper SqlHelper { get; set; }

        /// <summary>
        /// The timeout is derived from a node count the caller passes in.
        /// </summary>
        int GetUcsApiTimeout(int nodeCount);
        UCSBlade GetUCSBlade(long objectID);
        IList<UCSBlade> GetUCSBlades(long parentID);
        IList<UCSChassis> GetAllUCSChassis();
        UCSChassis GetUCSChassis(long objectID);
        DataTable GetUCSChassisNetObjectInfo(long chassisID);
        IList<UCSChassis> GetUCSChassisOfParent(long parentID);
        UCSFabric GetUCSFabric(int nodeID);
        UCSFabric GetUCSFabric(long objectID);
        IList<UCSFabric> GetUCSFabrics(int hostNodeID);
        UCSEvent GetUCSEvent(long eventID);
        IList<UCSEvent> GetUCSEvents(int hostNodeID);
        IList<UCSEvent> GetUCSEvents(int hostNodeID, string relatedDn);
        IList<UCSEvent> GetLastXXUCSEvents(int hostNodeID, int lastXXEvents);
        UCSFan GetUCSFan(long fanID);
        /// <summary>
        /// Fan and power supply lookups accept the parent type either as the UcsParentType enum or
        /// as a plain int.
        /// </summary>
        IList<UCSFan> GetUCSFans(long parentID, UcsParentType parentType);
        IList<UCSFan> GetUCSFans(long parentID, int parentType);
        UCSManager GetUCSManager(int nodeID);
        UCSManager GetUCSManager(int nodeID, bool getSensitiveData);
        bool InsertUpdateUCSManager(UCSManager ucsManager, bool writeSensitiveData);
        UCSPsu GetUCSPsu(long psuID);
        IList<UCSPsu> GetUCSPsus(long parentID, UcsParentType parentType);
        IList<UCSPsu> GetUCSPsus(long parentID,  int parentType);
    }
}
