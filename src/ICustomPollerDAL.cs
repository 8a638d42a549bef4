using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The CustomPollerDAL interface defines all the functions
    /// commonly found in any class that implements the ICustomPollerDAL.
    /// Such a class will serve as a data access layer to support custom poller functionality
    /// within Orion.
    /// </summary>
    public interface ICustomPollerDAL
    {
        ICustomPollerEnumDAL CustomPollerEnumDAL { get; set; }
        /// <summary>
        /// Dependency property for getting and setting the Sql server helper.
        /// </summary>
         ISqlHelper SqlHelper { get; set; }
        /// <summary>
        /// Dependency property for getting and setting the Databasefunctions class.
        /// </summary>
         IDatabaseFunctions DatabaseFunctions { get; set; }

        /// <summary>
        /// Dependency property for getting and setting the CustomPollerAssignmentDAL.
        /// </summary>
         ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        /// <summary>
        /// Dependency property for getting and setting the InterfaceDAL.
        /// </summary>
         IInterfaceDAL InterfaceDAL { get; set; }

        /// <summary>
        /// Dependency property for getting and setting the limitation.
        /// </summary>
         ILimitation Limitation { get; set; }

        /// <summary>
        /// Returns the custom pollers which are assigned to either the
        /// specified nodeId or the specified interfaceId.
        /// </summary>
        /// <param name="NodeId"></param>
        /// <param name="InterfaceId"></param>
        /// <returns></returns>
        CustomPollers GetCurrentCustomPollersAssigned(Int32 NodeId, Int32 InterfaceId);

        /// <summary>
        /// Creates a new custom poller from the CustomPoller object given.
        /// Returns the new poller ID
        /// </summary>
        /// <param name="customPoller"></param>
        /// <returns></returns>
        Guid CreateNewCustomPoller(CustomPoller customPoller);

        /// <summary>
        /// Deletes the custom poller with the specified ID from the box.
        /// </summary>
        /// <param name="customPollerId"></param>
        void DeleteCustomPoller(Guid customPollerId);

        /// <summary>
        /// Deletes the assignments of the custom poller with the specified ID.
        /// </summary>
        /// <param name="customPollerId"></param>
        void DeleteCustomPollerAssignment(Guid customPollerId);

        /// <summary>
        /// Gets the custom poller with the specified ID.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        CustomPoller GetCustomPoller(Guid customPollerID);

        /// <summary>
        /// Gets the custom poller of the specified assignment ID.
        /// </summary>
        /// <param name="customPollerAssignmentId"></param>
        /// <returns></returns>
        CustomPoller GetCustomPollerByAssignmentId(Guid customPollerAssignmentId);

        /// <summary>
        /// Gets all custom pollers available on the box, sorted appropriately.
        /// </summary>
        /// <param name="sortDirection"></param>
        /// <param name="netObjectTypePrefix"></param>
        /// <returns></returns>
        CustomPollers GetAllCustomPollersSorted(String sortDirection, String netObjectTypePrefix);

        /// <summary>
        /// Gets a custom poller collection of the listed node custom pollers
        /// </summary>
        /// <returns></returns>
        CustomPollers GetNodeCustomPollers(Int32 nodeId);
        /// <summary>
        /// Gets a custom poller collection of the listed interface custom pollers
        /// </summary>
        /// <returns></returns>
        CustomPollers GetInterfaceCustomPollers(Int32 interfaceId);
        /// <summary>
        /// Returns the tabular or counter pollers for one interface or node. The NodeInterface
        /// variants cover the pollers on a node's interfaces.
        /// </summary>
        CustomPollers GetInterfaceTabularCustomPollers(Int32 interfaceId);
        CustomPollers GetInterfaceCounterCustomPollers(Int32 interfaceId);
        CustomPollers GetNodeTabularCustomPollers(Int32 nodeId);
        CustomPollers GetNodeCounterCustomPollers(Int32 nodeId);
        CustomPollers GetNodeInterfaceCounterCustomPollers(Int32 nodeId);
        CustomPollers GetNodeInterfaceCustomPollers(int nodeId);
        /// <summary>
        /// Gets a custom poller collection of the listed counter custom pollers
        /// </summary>
        /// <returns></returns>
        CustomPollers GetSummaryCounterCustomPollers();
        /// <summary>
        /// Gets a custom poller collection of the listed summary custom pollers
        /// </summary>
        /// <returns></returns>
        CustomPollers GetSummaryCustomPollers();
        /// <summary>
        /// Gets a custom poller collection of the listed summary tabular custom pollers
        /// </summary>
        /// <returns></returns>
        CustomPollers GetSummaryTabularCustomPollers();
        /// <summary>
        /// Resource specified for Custom Poller views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string netObjectCondition, string limitation, string rowID);
        /// <summary>
        /// Resource specified for Custom Poller Summary views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerSummaryChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Summary views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerSummaryMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Summary views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerSummaryComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Node views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerNodeChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 nodeId, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Node views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerNodeMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 nodeId, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Node views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerNodeComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 nodeId, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Interface views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerInterfaceChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 interfaceId, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Interface views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerInterfaceMinMaxAvgChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 interfaceId, string rowID);
        /// <summary>
        /// Resource specified for the Custom Poller Interface views
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        DataSet GetCustomPollerInterfaceComparisonChartData(Guid customPollerID, DateTime dateBegin, DateTime dateEnd, Int32 interval, string limitation, Int32 interfaceId, string rowID);
        /// <summary>
        /// Resource specified for Custom Poller views
        /// </summary>
        /// <param name="maxRecords"></param>
        /// <param name="customPollerType"></param>
        /// <param name="customPollerID"></param>
        /// <param name="sortOrder"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetCustomPollerTopXXResourceData(Int32 maxRecords, CustomPollerType customPollerType, Guid customPollerID, String sortOrder, List<Int32> limitationIDs);
        /// <summary>
        /// Resource specified for Custom Poller status views - Currently used in the Summary detail view and in the web services interface.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetCustomPollerStatusSummaryResourceData(Guid customPollerID, List<Int32> limitationIDs);
        /// <summary>
        /// Returns Interface status information, appropriately limited by the limitationIDs
        /// </summary>
        /// <param name="interfaceID"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetInterfaceCustomPollerStatusResourceData(Int32 interfaceID, List<Int32> limitationIDs);
        /// <summary>
        /// Returns Node status information, appropriately limited by the limitationIDs
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetNodeCustomPollerStatusResourceData(Int32 nodeID, List<Int32> limitationIDs);
        /// <summary>
        /// Resource specified for Counter custom poller views
        /// </summary>
        /// <param name="customPollers"></param>
        /// <param name="labelPollerID"></param>
        /// <param name="nodeId"></param>
        /// <param name="limitationIDs"></param>
        /// <returns></returns>
        DataTable GetTabularCustomPollerData(CustomPollers customPollers, Guid labelPollerID, Int32 nodeId, List<Int32> limitationIDs);
        /// <summary>
        /// Resource specified for Counter custom poller views
        /// Returns a list containing Row IDs of all Enum pollers for a given node, which has a CustomPollerLabel assigned.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        List<string> GetNodeCustomPollerRowsData(Guid customPollerID, Int32 nodeId);
        /// <summary>
        /// Resource specified for Counter custom poller views
        /// Returns a list containing Row IDs of all Enum pollers for a given interface, which has a CustomPollerLabel assigned.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="interfaceId"></param>
        /// <returns></returns>
        List<string> GetInterfaceCustomPollerRowsData(Guid customPollerID, int interfaceId);
        /// <summary>
        /// Resource specified for Counter custom poller views
        /// Returns a list containing Row IDs of all Enum pollers, which has a CustomPollerLabel assigned.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        List<string> GetSummaryCustomPollerRowsData(Guid customPollerID);
        /// <summary>
        /// 
        /// </summary>
        /// <param name="pollerAssignment"></param>
        /// <param name="rowId"></param>
        /// <returns></returns>
        string GetLabelAndRowIDString(CustomPollerAssignment pollerAssignment, string rowId);

        /// <summary>
        /// Returns the list of Custom Poller Groups.
        /// </summary>
        /// <returns></returns>
        List<String> GetCustomPollerGroups();

        /// <summary>
        /// Updates the specified Custom Poller in the DAL.
        /// </summary>
        /// <param name="customPoller"></param>
        void UpdateCustomPoller(CustomPoller customPoller);

        /// <summary>
        /// Returns a list of all available Custom pollers on the box.
        /// </summary>
        /// <returns></returns>
        CustomPollers GetCustomPollers();

        /// <summary>
        /// returns a list of all sorted Custom poller IDs.
        /// </summary>
        /// <returns></returns>
        List<Guid> GetSortedCustomPollerIDs();

        /// <summary>
        /// Returns a times multiplier relating to the poller frequency in relation to
        /// the configured statistics frequency.  Used to convert all statistics into
        /// a common pollinginterval for charting.
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        double GetTimeMultiplier(Guid customPollerID);

        /// <summary>
        /// Updates the 'Enabled' database column field with the passed boolean value
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <param name="enabled"></param>
        void UpdateCustomPollerEnabledField(Guid customPollerID, bool enabled);
    }
}
