using ValteMex.NPM.Common.Models;
using System;
using System.Collections.Generic;
using ValteMex.NPM.Common;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The ICustomPollerLabelDAL interface defines all the functions
    /// commonly found in any class that implements the ICustomPollerLabelDAL.
    /// Such a class will serve as a data access layer to support custom poller labeling functionality
    /// within Orion.
    /// </summary>
    public interface ICustomPollerLabelDAL
    {
        /// <summary>
        /// Dependency property for getting and setting the SqlHelper.
        /// </summary>
        ISqlHelper SqlHelper { get; set; }

        /// <summary>
        /// Records the list of custom poller labels that are passed
        /// in CustomPollerLabels table.
        /// </summary>
        /// <param name="labels"></param>
        void RecordLabels(List<CustomPollerLabel> labels);

        /// <summary>
        /// Returns the label recorded for one row of an assignment.
        /// </summary>
        string GetLabel(Guid customPollerAssignmentID, string rowId);

        /// <summary>
        /// Deletes the poller labels at the given CustomPollerAssignmentID
        /// </summary>
        /// <param name="customPollerAssignmentID"></param>
        void DeleteLabels(Guid customPollerAssignmentID);
    }
}
