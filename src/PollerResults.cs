using ValteMex.NPM.Common.Models;
using System;
using System.Collections.Generic;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Results of a custom poller assignment
    /// </summary>
	public class PollerResults
    {
        /// <summary>
        /// Gets or sets the CustomPollerAssignmentId
        /// </summary>
		public Guid CustomPollerAssignmentId;


        /// <summary>
        /// Gets or sets the CustomPoller
        /// </summary>
		public CustomPoller Poller;

        /// <summary>
        /// Gets or sets the CustomPollerStatistic
        /// </summary>
		public List<CustomPollerStatistic> Statistic;

        /// <summary>
        /// Gets or sets the CustomPollerLabel
        /// </summary>
		public List<CustomPollerLabel> Label;

        /// <summary>
        /// Stores the given lists themselves rather than copies, so later changes by the caller
        /// show through here. No argument is checked; null poller, statistic or label values are
        /// kept as passed.
        /// </summary>
        public PollerResults(Guid customPollerAssignmentId, CustomPoller poller, List<CustomPollerStatistic> statistic, List<CustomPollerLabel> label)
        {
            CustomPollerAssignmentId = customPollerAssignmentId;
            Poller = poller;
            Statistic = statistic;
            Label = label;
        }
	}
}
