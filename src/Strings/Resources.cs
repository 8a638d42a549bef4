namespace ValteMex.NPM.Strings
{
    /// <summary>
    /// Texts shown to users.
    /// </summary>
    public static class Resources
    {
        /// <summary>Follows the row count of a table poller in node status.</summary>
        public const string NPMLIBCODE_VB0_1 = "rows";

        /// <summary>Heading of the label column of tabular poller data.</summary>
        public const string NPMLIBCODE_VB0_4 = "Label";

        /// <summary>Status of a node transform whose input poller is missing; {0} is the transform.</summary>
        public const string NPMLIBCODE_VB0_5 = "{0} cannot be calculated: one of its input pollers is not assigned to this node.";

        /// <summary>Status of an interface transform whose input poller is missing; {0} is the transform.</summary>
        public const string NPMLIBCODE_VB0_6 = "{0} cannot be calculated: one of its input pollers is not assigned to this interface.";

        /// <summary>A table transform's input has no value in a row.</summary>
        public const string NPMLIBCODE_LF0_19 = "An input poller has no value for this row.";

        /// <summary>Monitored property shown for VSAN alerts.</summary>
        public const string NPMSQLDATA_TM0_1 = "VSAN status";
    }
}
