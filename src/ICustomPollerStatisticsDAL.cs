using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The CustomPollerStatisticsDAL interface defines all the functions
    /// commonly found in any class that implements the ICustomPollerStatisticsDAL.
    /// Such a class will serve as a data access layer to support custom poller statistics functionality
    /// within Orion.
    /// </summary>
    public interface ICustomPollerStatisticsDAL
    {
        /// <summary>
        /// Returns a flag indicating if the specified poller is assigned to the specified node or node/interface combo
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="nodeID"></param>
        /// <param name="interfaceID"></param>
        /// <returns></returns>
        bool IsAssigned(Guid customPollerID, Int32 nodeID, Int32 interfaceID);

        /// <summary>
        /// Returns a list of statistics for a specified Custom Poller, NodeID and InterfaceID (for counter pollers)
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="nodeID"></param>
        /// <param name="interfaceID"></param>
        /// <param name="numberOfElements"></param>
        /// <returns></returns>
        List<CustomPollerStatistic> GetCustomPollerStatistics(Guid customPollerID, Int32 nodeID, Int32 interfaceID, Int32 numberOfElements);

        /// <summary>
        /// Returns a list of all history statistics for a given CustomPollerID.
        /// </summary>
        /// <param name="customPollerID"></param>
        List<CustomPollerStatistic> GetCustomPollerHistoryStatistics(Guid customPollerID);

        /// <summary>
        /// Dependency property for getting and setting the Sql server helper.
        /// </summary>
       ISqlHelper SqlHelper { get; set; }
        /// <summary>
        /// Dependency property for getting and setting the database functions.
        /// </summary>
       IDatabaseFunctions DatabaseFunctions { get; set; }

       /// <summary>
       /// 
       /// </summary>
       /// <param name="reader"></param>
       /// <returns></returns>
      CustomPollerStatistic CreateCustomPollerStatistics(IDataReader reader);
    }
}
