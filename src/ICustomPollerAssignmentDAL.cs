using System;
using System.Collections.Generic;
using ValteMex.NPM.Common;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The CustomPollerAssignmentDAL interface defines all the functions
    /// commonly found in any class that implements the ICustomPollerAssignmentDAL.
    /// Such a class will serve as a data access layer to support custom poller assignment functionality
    /// within Orion.
    /// </summary>
    public interface ICustomPollerAssignmentDAL
    {

        /// <summary>
        /// Dependency property for getting and setting the Sql server helper
        /// </summary>
        ISqlHelper SqlHelper { get; set; }
        /// <summary>
        /// Dependency property for getting and setting the database functions
        /// </summary>
       IDatabaseFunctions DatabaseFunctions { get; set; }
        /// <summary>
        /// Gets a list of all defined CustomPollerAssignments
        /// </summary>
        /// <returns></returns>
        CustomPollerAssignments GetAllCustomPollerAssignments();

        /// <summary>
        /// Gets a custom poller assignment based on the specified ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CustomPollerAssignment GetCustomPollerAssignment(Guid id);

        /// <summary>
        /// Gets a custom poller assignment based on the specified Node and Custom Poller ID's
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="customPollerId"></param>
        /// <returns></returns>
        CustomPollerAssignment GetCustomPollerAssignmentForNode(int nodeId, Guid customPollerId);

        /// <summary>
        /// Gets all assignments for the specified node
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsForNode(int nodeId);
        /// <summary>
        /// Reports whether a custom poller job with this ID exists. The second overload also
        /// restricts the check to the given machine name.
        /// </summary>
        bool CustomPollerJobExists(Guid jobId);
        bool CustomPollerJobExists(Guid jobId, string machineName);

        /// <summary>
        /// Gets all assignments for the specified interface
        /// </summary>
        /// <param name="interfaceId"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsForInterface(int interfaceId);

        /// <summary>
        /// Creates a new custom poller assignment based on the specified custom poller assignment object
        /// </summary>
        /// <param name="customPollerAssignment"></param>
        void CreateNewAssignment(CustomPollerAssignment customPollerAssignment);

        /// <summary>
        /// Updates an existing custom poller assignment
        /// </summary>
        /// <param name="customPollerAssignment"></param>
        void UpdateAssignment(CustomPollerAssignment customPollerAssignment);

        /// <summary>
        /// Deletes the specified custom poller assignment
        /// </summary>
        /// <param name="customPollerAssignment"></param>
        void DeleteAssignment(CustomPollerAssignment customPollerAssignment);

        /// <summary>
        /// Gets all pollers assigned to the specified node, including node only pollers
        /// as well as pollers assigned to the node's interfaces
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="interfaceID"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsByObjectsID(int nodeID, int interfaceID);

        /// <summary>
        /// Gets all pollers assigned to the specified node, not including
        /// interface pollers
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsForNodeOnly(int nodeId);

        /// <summary>
        /// Gets the rows for a given assigned poller.
        /// </summary>
        /// <param name="customPollerAssignment"></param>
        /// <returns></returns>
        List<string> GetRowsByCustomPollerAssignment(CustomPollerAssignment customPollerAssignment);

        /// <summary>
        /// Deletes any entries in OrionNodeJobs corresponding to the given node.
        /// </summary>
        /// <param name="nodeId"></param>
        void DeleteJobIDsForNode(int nodeId);

        /// <summary>
        ///  Deletes any entries in OrionNodeJobs corresponding to the given interface.
        /// </summary>
        /// <param name="interfaceId"></param>
        void DeleteJobIDsForInterface(int interfaceId);

        /// <summary>
        /// Sets in the OrionNodeJobs table the given jobid for the given node.
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="pollInterval"></param>
        /// <param name="jobId"></param>
        void SetJobIDForNode(int nodeId, int pollInterval, Guid jobId);

        /// <summary>
        /// Sets in the OrionNodeJobs table the given jobid for the given interface.
        /// </summary>
        /// <param name="interfaceId"></param>
        /// <param name="pollInterval"></param>
        /// <param name="jobId"></param>
        void SetJobIDForInterface(int interfaceId, int pollInterval, Guid jobId);

        /// <summary>
        /// Returns list of all counter pollers jobids for a give node.
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        List<Guid> GetJobIDsForNode(int nodeId);

        /// <summary>
        /// Returns list of all counter pollers jobids for a give interface.
        /// </summary>
        /// <param name="interfaceId"></param>
        /// <returns></returns>
        List<Guid> GetJobIDsForInterface(int interfaceId);

        /// <summary>
        /// Returns a list of nodes that need to have custom poller jobs due to
        /// missed jobs.
        /// </summary>
        /// <returns></returns>
        List<int> GetNodesWithoutCustomPollerJobs();

        /// <summary>
        /// Gets all pollers assigned to the specified customPollerID
        /// </summary>
        /// <param name="customPollerID"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsByCustomPollerID(Guid customPollerID);

        /// <summary>
        /// Gets all poller assignments for the given assignment ids given
        /// </summary>
        /// <param name="assignmentIDs"></param>
        /// <returns></returns>
        CustomPollerAssignments GetAssignmentsByAssignmentIDs(List<String> assignmentIDs);
    }
}
