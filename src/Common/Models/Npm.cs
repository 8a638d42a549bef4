using System;

namespace ValteMex.NPM.Common.Models
{
    /// <summary>
    /// The technologies that have their own NPM poller jobs.
    /// </summary>
    public enum NPMTechnology
    {
        FibreChannel
    }

    /// <summary>
    /// The poller job of one technology on a node.
    /// </summary>
    public class NPMPoller
    {
        public int NodeID { get; set; }
        public NPMTechnology Technology { get; set; }
        public Guid JobID { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastPoll { get; set; }
        public int State { get; set; }
    }

    /// <summary>
    /// The product's older interface model.
    /// </summary>
    public class Interface
    {
        public int InterfaceID { get; set; }
        public int NodeID { get; set; }
        public int InterfaceIndex { get; set; }
        public string InterfaceName { get; set; }
        public string Caption { get; set; }
        public int InterfaceType { get; set; }
        public int InterfaceSubType { get; set; }
        public int Status { get; set; }
        public bool UnManaged { get; set; }
    }
}

namespace ValteMex.NPM.Common.Enums
{
    /// <summary>
    /// EnergyWise power levels, 0 (shut) to 10 (full).
    /// </summary>
    public enum EnergyWiseLevel
    {
        Shut,
        Hibernate,
        Sleep,
        Standby,
        Ready,
        Low,
        Frugal,
        Medium,
        Reduced,
        High,
        Full
    }
}
