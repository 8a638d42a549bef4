/*
 * Declares reading and writing NPM pollers, looked up by node and technology, optionally narrowed
 * by machine name, or listed by technology, by technology and state, or by node.
 */
using System.Collections.Generic;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    public interface INPMPollerDAL
    {
        IDatabaseFunctions DatabaseFunctions { get; set; }
        ISqlHelper SqlHelper { get; set; }

        NPMPoller GetNPMPoller(int nodeId, NPMTechnology technology);
        NPMPoller GetNPMPoller(int nodeId, NPMTechnology technology, string machineName);
        List<NPMPoller> GetNPMPollers(NPMTechnology technology);
        List<NPMPoller> GetNPMPollers(NPMTechnology technology, int state);
        List<NPMPoller> GetNPMPollers(int nodeID);
        /// <summary>
        /// Both an insert-or-update and a plain update are offered.
        /// </summary>
        void InsertUpdateNPMPoller(NPMPoller poller);
        void UpdateNPMPoller(NPMPoller poller);
    }
}
