using ValteMex.Orion.Core.Jobs2;
using ValteMex.NPM.Common;
using System;
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The IEnumerationCustomPollerParser interface defines methods used by
    /// any class that serves as a custom poller enum parser.
    /// </summary>
    public interface IEnumerationCustomPollerParser
    {
        /// <summary>
        /// Returns a new enumerated poller, based on the value parsed
        /// </summary>
        /// <param name="customPollerId"></param>
        /// <param name="currentValue"></param>
        /// <param name="readTime"></param>
        /// <param name="lastValue"></param>
        /// <returns></returns>
CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue);
    }

}
