using System;
using ValteMex.NPM.Common;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.Orion.MacroProcessor;
using ValteMex.NPM.BusinessLayer.DAL;
using Unity;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// 
    /// </summary>
    public interface IFormulaProcessor
    {
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        [Dependency]
        ICustomPollerStatusDAL CustomPollerStatusDAL { get; set; }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        [Dependency]
        ICustomPollerLabelDAL CustomPollerLabelDAL { get; set; }



        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        [Dependency]
        ICustomPollerAssignmentDAL CustomPollerAssignmentDAL { get; set; }

        /// <summary>
        /// Dependency property for getting and setting the interface DAL.
        /// </summary>
        [Dependency]
        IInterfaceDAL InterfaceDAL { get; set; }


        /// <summary>
        /// 
        /// </summary>
        Node Node { get; set; }

        /// <summary>
        /// 
        /// </summary>
        bool IsNodePoller { get; }
        /// <summary>
        /// 
        /// </summary>
        Interface Interface { get; }

        /// <summary>
        /// Adds the result of a given poller to the instance's set
        /// of parameters, to later on be used in formula parsing 
        /// </summary>
        /// <param name="results"></param>
        void AddResults(PollerResults results);

        /// <summary>
        /// Parses the poller formulas, based on the results specified
        /// </summary>
        void ProcessFormulas();
        /// <summary>
        /// Get the pollerassignment and set either node or interface based on the assignmentId
        /// </summary>
        /// <param name="assignmentId"></param>
        void GetDataFromAssignmentID(Guid assignmentId);


    }
}
