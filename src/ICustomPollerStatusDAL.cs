using System;
using System.Collections.Generic;
using ValteMex.NPM.Common;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The CustomPollerStatusDAL interface defines all the functions
    /// commonly found in any class that implements the ICustomPollerStatusDAL.
    /// Such a class will serve as a data access layer to support custom poller status functionality
    /// within Orion.
    /// </summary>
    public interface ICustomPollerStatusDAL
    {
        /// <summary>
        /// Dependency property for getting and setting the Sql server helper.
        /// </summary>
         ISqlHelper SqlHelper { get; set; }
        /// <summary>
        /// Dependency property for getting and setting the database functions.
        /// </summary>
         IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// Returns a list of statistics for a specified Custom Poller, NodeID and InterfaceID (for counter pollers)
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="nodeID"></param>
        /// <param name="interfaceID"></param>
        /// <returns></returns>
        List<CustomPollerStatistic> GetCustomPollerStatus(Guid customPollerID, Int32 nodeID, Int32 interfaceID);

        /// <summary>
        /// Returns a new DateTime value representing the current date and time
        /// on the SQL server.
        /// </summary>
        /// <returns></returns>
        DateTime GetSQLTime();
        /// <summary>
        /// Provides a table-based poller status report - Used by Enum, PerfMon, WMI and PowerShell pollers
        /// </summary>
        /// <param name="customPollerAssignmentId"></param>
        /// <param name="rowStatuses"></param>
        /// <param name="includeHistorical"></param>
        void RecordTableStatus(Guid customPollerAssignmentId, List<CustomPollerStatistic> rowStatuses, bool includeHistorical);
        /// <summary>
        /// Records a scalar poller status report - used by Gauge and Counter pollers
        /// </summary>
        /// <param name="customPollerAssignmentId"></param>
        /// <param name="timestamp"></param>
        /// <param name="rate"></param>
        /// <param name="total"></param>
        /// <param name="rawStatus"></param>
        /// <param name="status"></param>
        /// <param name="includeHistorical"></param>
        void RecordScalarStatus(Guid customPollerAssignmentId, DateTime timestamp, float? rate, float? total, float? rawStatus, string status, bool includeHistorical);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="customPollerAssignmentId"></param>
        /// <param name="rowId"></param>
        /// <returns></returns>
        CustomPollerStatistic GetLastStatus(Guid customPollerAssignmentId, string rowId);
    }
}
