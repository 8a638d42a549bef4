using System;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.Common.Models
{
    /// <summary>
    /// How a custom poller's values are treated. Only COUNTER, RATE, STATUS and FLAGS are stored
    /// (as C, R, S and F); Transform and Statistic are the roles FLAGS plays elsewhere.
    /// </summary>
    public enum CustomPollerType
    {
        COUNTER,
        RATE,
        STATUS,
        FLAGS,
        /// <summary>A formula (transform) poller, stored as F.</summary>
        Transform = FLAGS,
        /// <summary>The poller whose statistic is calculated from a formula, stored as F.</summary>
        Statistic = FLAGS,
        /// <summary>A poller whose table rows count with their totals in formula column
        /// functions; no stored type maps to it.</summary>
        Enum
    }

    /// <summary>
    /// Where the label of a table row comes from.
    /// </summary>
    public enum CustomPollerLabelType
    {
        NONE,
        INTERFACE,
        SAMETABLE,
        GENERIC,
        /// <summary>Labels polled from another OID of the same table, named in LabelDetail.</summary>
        CustomOid = SAMETABLE
    }

    /// <summary>
    /// A custom (universal device) poller definition.
    /// </summary>
    public class CustomPoller
    {
        public Guid CustomPollerID { get; set; }
        public string UniqueName { get; set; }
        public string Description { get; set; }
        public string OID { get; set; }
        public string MIB { get; set; }
        public string SNMPGetType { get; set; }
        public string NetObjectPrefix { get; set; }
        public string GroupName { get; set; }
        public CustomPollerType PollerType { get; set; }
        public int CustomPollerParserID { get; set; }
        public string Format { get; set; }
        public bool Enabled { get; set; }
        public bool IncludeHistoricStatistics { get; set; }
        public string Unit { get; set; }
        public int TimeUnitID { get; set; }
        public int TimeUnitQuantity { get; set; }
        public int DefaultDisplayTimeUnitID { get; set; }
        public DateTime LastChange { get; set; }
        public string Formula { get; set; }
        public CustomPollerLabelType LabelType { get; set; }
        public string LabelDetail { get; set; }
        public int ColumnNumber { get; set; }
        public int PollInterval { get; set; }
        public TimeUnits TimeUnits { get; set; }
        public CustomPollerEnums PollerEnums { get; set; }

        /// <summary>
        /// The OID that is requested for the poller.
        /// </summary>
        public string FullOID
        {
            get { return OID; }
        }
    }

    public class CustomPollers : Collection<Guid, CustomPoller>
    {
        protected override Guid GetKey(CustomPoller item)
        {
            return item.CustomPollerID;
        }

        /// <summary>
        /// The poller with this id, or null.
        /// </summary>
        public CustomPoller FindByID(Guid customPollerID)
        {
            CustomPoller poller;
            return TryGetValue(customPollerID, out poller) ? poller : null;
        }
    }

    /// <summary>
    /// A custom poller assigned to a node (InterfaceID 0) or to an interface of the node.
    /// </summary>
    public class CustomPollerAssignment
    {
        public Guid CustomPollerAssignmentID { get; set; }
        public string AssignmentName { get; set; }
        public Guid CustomPollerID { get; set; }
        public int NodeID { get; set; }
        public int InterfaceID { get; set; }
    }

    public class CustomPollerAssignments : Collection<Guid, CustomPollerAssignment>
    {
        protected override Guid GetKey(CustomPollerAssignment item)
        {
            return item.CustomPollerAssignmentID;
        }
    }

    /// <summary>
    /// The text shown for one raw value of a poller.
    /// </summary>
    public class CustomPollerEnum
    {
        public string Id { get; set; }
        public Guid PollerID { get; set; }
        public string RawValue { get; set; }
        public string TextValue { get; set; }
    }

    public class CustomPollerEnums : Collection<string, CustomPollerEnum>
    {
        protected override string GetKey(CustomPollerEnum item)
        {
            return item.Id;
        }
    }

    /// <summary>
    /// The label of one table row of an assigned poller.
    /// </summary>
    public class CustomPollerLabel
    {
        public Guid CustomPollerAssignmentID { get; set; }
        public string RowID { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// A parser that turns polled values into statistics.
    /// </summary>
    public class CustomPollerParser
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public bool SupportsRate { get; set; }
        public bool SupportsCounter { get; set; }
        public bool SupportsStatus { get; set; }
        public bool AvailableForPublic { get; set; }
    }

    public class CustomPollerParsers : Collection<int, CustomPollerParser>
    {
        protected override int GetKey(CustomPollerParser item)
        {
            return item.ID;
        }
    }

    /// <summary>
    /// A unit of time that rates are expressed in.
    /// </summary>
    public class TimeUnit
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int Seconds { get; set; }

        /// <summary>
        /// The seconds of a time unit, as in the TimeUnits table: 1 second, 2 minute, 3 hour,
        /// 4 day; any other id counts as one second.
        /// </summary>
        public static int GetSeconds(int timeUnitID)
        {
            switch (timeUnitID)
            {
                case 2: return 60;
                case 3: return 3600;
                case 4: return 86400;
                default: return 1;
            }
        }
    }

    public class TimeUnits : Collection<int, TimeUnit>
    {
        protected override int GetKey(TimeUnit item)
        {
            return item.ID;
        }
    }
}
