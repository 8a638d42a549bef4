using ValteMex.Orion.Core.Jobs2;
using ValteMex.NPM.Common;
using System;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The counter poller parser interface defines methods used by any
    /// class implementing the ICounterPollerParser
    /// </summary>
    public interface ICounterCustomPollerParser
    {
        /// <summary>
        /// Dependency property for getting and setting the custom poller DAL
        /// </summary>
        ICustomPollerDAL CustomPollerDAL { get; set; }

        /// <summary>
        /// Returns a new counter poller object based on the current value provided. If a
        /// previous value is specified, then the parser may optionally use the previous value
        /// to calculate a speed differential for the counter.
        /// </summary>
        /// <param name="customPollerId"></param>
        /// <param name="currentValue"></param>
        /// <param name="readTime"></param>
        /// <param name="lastValue"></param>
        /// <returns></returns>
CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue);
    }
}
