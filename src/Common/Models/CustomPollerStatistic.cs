using System;

namespace ValteMex.NPM.Common.Models
{
    /// <summary>
    /// One reading of an assigned poller, or one row of a table poller. A reading's number is its
    /// RawStatus, a counter's reading its Total, a rate goes to the Min, Avg and Max rates; Status
    /// is the text shown.
    /// </summary>
    public class CustomPollerStatistic
    {
        public CustomPollerStatistic()
        {
            RowID = string.Empty;
        }

        public CustomPollerStatistic(DateTime readTime, string readDisplayValue)
            : this()
        {
            DateTime = readTime;
            Status = readDisplayValue;
        }

        public CustomPollerStatistic(DateTime readTime, float readValue)
            : this(readTime, readValue, readValue, readValue.ToString())
        {
        }

        public CustomPollerStatistic(DateTime readTime, float readValue, string readDisplayValue)
            : this(readTime, readDisplayValue)
        {
            RawStatus = readValue;
        }

        public CustomPollerStatistic(DateTime readTime, float readAverage, float readValue, string readDisplayValue)
            : this(readTime, readValue, readDisplayValue)
        {
            MinRate = AvgRate = MaxRate = readAverage;
        }

        /// <summary>
        /// A counter reading: the rate since the last reading and the counter's total.
        /// </summary>
        public CustomPollerStatistic(DateTime readTime, float readRate, float readTotal)
            : this(readTime, readTotal.ToString())
        {
            MinRate = AvgRate = MaxRate = readRate;
            Total = readTotal;
        }

        public CustomPollerStatistic(DateTime readTime, float readRate, float readTotal, float readValue, string readDisplayValue)
            : this(readTime, readRate, readValue, readDisplayValue)
        {
            Total = readTotal;
        }

        public Guid CustomPollerAssignmentID { get; set; }
        public DateTime DateTime { get; set; }
        public byte Archive { get; set; }
        public float? MinRate { get; set; }
        public float? AvgRate { get; set; }
        public float? MaxRate { get; set; }
        public float? Total { get; set; }
        public float? RawStatus { get; set; }
        public string Status { get; set; }
        public string RowID { get; set; }
    }
}
