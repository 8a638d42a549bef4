/*
 * Declares reading the pollers for an interface and building a poller from a data reader, with a
 * SQL helper and database functions as properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Common;

namespace ValteMex.NPM.BusinessLayer
{
    using ValteMex.Orion.Core.Common.Models;
    using Unity;

    /// <summary>
    /// Interface contract for implementors of the IPollerDAL interface.
    /// </summary>
    public interface IPollerDAL
    {
        /// <summary>
        /// Unity's Dependency attribute marks these for property injection.
        /// </summary>
        [Dependency]
        ISqlHelper SqlHelper { get; set; }

        [Dependency]
        IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// Returns the older Pollers collection, whereas the replacement yields PollerAssignment
        /// items.
        /// </summary>
        [Obsolete("Use GetPollersForInterfaceEx instead.")]
        Pollers GetPollersForInterface(int interfaceId);
        IEnumerable<PollerAssignment> GetPollersForInterfaceEx(int interfaceId);
        [Obsolete("Do not use at all.")]
        Poller CreatePoller(IDataReader reader);
    }
}
