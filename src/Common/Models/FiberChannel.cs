/*
 * Holds the fibre-channel and VSAN data of a node as plain models. FCUnit is the connectivity
 * unit, and FCPort, FCSensor and FCRevision each carry a long UnitID, the same type as FCUnit.ID,
 * naming the unit they belong to. FCPort.VsanID refers to a VSAN's int ID. The enums give the
 * kinds and states these models hold. The FC enums start at 1 and the VSAN enums at 0, so
 * default(T) is Unknown only for the VSAN ones.
 */
namespace ValteMex.NPM.Common.Models
{
    // The enumerations take their values from the Fibre Channel management MIB (RFC 4044) and the
    // VSAN MIB; values a device reports that are not listed here read as Unknown.

    public enum FCUnitType { Unknown = 1, Other = 2, Hub = 3, Switch = 4, Gateway = 5, Converter = 6, Hba = 7, ProxyAgent = 8, StorageDevice = 9, Host = 10, StorageSubsystem = 11, Module = 12, SwDriver = 13, StorageAccessDevice = 14, Wdm = 15, Ups = 16, Nas = 17 }

    /// <summary>
    /// 0 is not a member here, so an FCUnit whose State was never set holds an unnamed value rather
    /// than Unknown. EnumHelper.TryParse(value, FCUnitState.Unknown) maps any undefined number, 0
    /// included, to Unknown.
    /// </summary>
    public enum FCUnitState { Unknown = 1, Online = 2, Offline = 3 }

    public enum FCUnitStatus { Unknown = 1, Unused = 2, Ok = 3, Warning = 4, Failed = 5 }

    public enum FCPortType { Unknown = 1, Other = 2, NotPresent = 3, HubPort = 4, NPort = 5, LPort = 6, FlPort = 7, FPort = 8, EPort = 9, GPort = 10, DomainController = 11, HubController = 12, Scsi = 13, Escon = 14, Lan = 15, Wan = 16, Ac = 17, Dc = 18, Ssa = 19, Wdm = 20, Ib = 21, IpStore = 22 }

    public enum FCPortHWState { Unknown = 1, Failed = 2, Bypassed = 3, Active = 4, Loopback = 5, TxFault = 6, NoMedia = 7, LinkDown = 8 }

    public enum FCSensorType { Unknown = 1, Other = 2, Battery = 3, Fan = 4, PowerSupply = 5, Transmitter = 6, Enclosure = 7, Board = 8, Receiver = 9 }

    public enum FCSensorCharacteristics { Unknown = 1, Other = 2, Temperature = 3, Pressure = 4, Emf = 5, CurrentValue = 6, Airflow = 7, Frequency = 8, Power = 9, Door = 10 }

    public enum FCSensorStatus { Unknown = 1, Other = 2, Ok = 3, Warning = 4, Failed = 5 }

    /// <summary>
    /// Here Unknown is 0, unlike in the FC enums, so a new VSAN reads Unknown in all four enum
    /// fields before any of them is set.
    /// </summary>
    public enum VsanMediaType { Unknown = 0, FibreChannel = 1 }

    public enum VsanAdminState { Unknown = 0, Active = 1, Suspended = 2 }

    public enum VsanLoadBalancingType { Unknown = 0, SrcIdDestId = 1, SrcIdDestIdOxId = 2 }

    public enum VsanOperationalState { Unknown = 0, Up = 1, Down = 2 }

    /// <summary>
    /// A fibre-channel connectivity unit (switch, hub, ...) of a node.
    /// </summary>
    public class FCUnit
    {
        /// <summary>
        /// A long, matching the UnitID of FCPort, FCSensor and FCRevision; NodeID beside it is an
        /// int.
        /// </summary>
        public long ID { get; set; }
        public int NodeID { get; set; }
        public string ConnUnitID { get; set; }
        public FCUnitType Type { get; set; }
        public string Product { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// A count held as a plain number, apart from the FCPort objects of the unit.
        /// </summary>
        public int Ports { get; set; }
        public FCUnitState State { get; set; }
        public FCUnitStatus Status { get; set; }
    }

    /// <summary>
    /// A port of a fibre-channel unit; Index is the interface index of the node.
    /// </summary>
    public class FCPort
    {
        /// <summary>
        /// The long key of the owning unit; Index below tells the ports of that unit apart.
        /// </summary>
        public long UnitID { get; set; }
        public int Index { get; set; }
        public string WWN { get; set; }
        public FCPortType Type { get; set; }
        public int PhysicalNumber { get; set; }
        public FCPortHWState HWState { get; set; }
        /// <summary>
        /// Nullable: null when no VSAN is recorded for the port, otherwise an int ID in the range
        /// of VSAN.ID.
        /// </summary>
        public int? VsanID { get; set; }
    }

    public class FCSensor
    {
        /// <summary>
        /// The same long unit key as FCPort.UnitID.
        /// </summary>
        public long UnitID { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public FCSensorType Type { get; set; }
        public FCSensorCharacteristics Characteristics { get; set; }
        public string Message { get; set; }
        public FCSensorStatus Status { get; set; }
    }

    public class FCRevision
    {
        public long UnitID { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// RevisionID and RevisionDescription are kept as free text, not parsed.
        /// </summary>
        public string RevisionID { get; set; }
        public string RevisionDescription { get; set; }
    }

    /// <summary>
    /// A virtual SAN.
    /// </summary>
    public class VSAN
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public VsanMediaType MediaType { get; set; }
        public VsanAdminState AdminState { get; set; }
        public VsanLoadBalancingType LoadBalancingType { get; set; }
        public VsanOperationalState OperationalState { get; set; }
        /// <summary>
        /// A plain int, with no enum mapping it, unlike the four state fields above.
        /// </summary>
        public int InteroperabilityValue { get; set; }
    }
}
