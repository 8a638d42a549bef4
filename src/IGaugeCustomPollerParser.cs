using ValteMex.Orion.Core.Jobs2;
using ValteMex.NPM.Common;
using System;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The IGaugeCustomPollerParser interface defines all the methods a class
    /// that serveres as a custom poller gauge parser.
    /// </summary>
    public interface IGaugeCustomPollerParser
    {
        /// <summary>
        /// Property get and setter for the customPollerDAL object.
        /// </summary>
        ICustomPollerDAL CustomPollerDAL { get; set; }

        /// <summary>
        /// Returns a new gauge poller object, based on its current value specified.
        /// </summary>
        /// <param name="customPollerId"></param>
        /// <param name="currentValue"></param>
        /// <param name="readTime"></param>
        /// <param name="lastValue"></param>
        /// <returns></returns>
        CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue);
    }


}
