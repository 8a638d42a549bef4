/*
 * Models a blade-chassis system under a manager's host node. UCSManager holds the connection of
 * that node. Fabrics and events carry the HostNodeID. Chassis, blades, fans and power supplies
 * carry a long ParentID, and fans and power supplies add a UcsParentType that says what kind of
 * object that ParentID names. All the objects keep a DistinguishedName, and events add a
 * RelatedDn.
 */
using System;

namespace ValteMex.NPM.Common.Models
{
    /// <summary>
    /// What a fan or power supply of a blade chassis system belongs to.
    /// </summary>
    public enum UcsParentType
    {
        /// <summary>
        /// Other is 0, which is also default(UcsParentType), so a fan or power supply whose
        /// ParentType was never set reads Other.
        /// </summary>
        Other = 0,
        Chassis = 1,
        Fabric = 2
    }

    /// <summary>
    /// A blade-chassis manager and its login (UserName and Password are kept in the credential
    /// store under CredentialID).
    /// </summary>
    public class UCSManager
    {
        public int NodeID { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Nullable: null when no credential-store entry is linked to the manager.
        /// </summary>
        public int? CredentialID { get; set; }
        public string Name { get; set; }
        public string SystemUpTime { get; set; }
        /// <summary>
        /// Port and UseSSL are kept as given; nothing here derives one from the other.
        /// </summary>
        public bool UseSSL { get; set; }
        public string Mode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// A fabric interconnect of a manager's host node.
    /// </summary>
    public class UCSFabric
    {
        public long ID { get; set; }
        public int HostNodeID { get; set; }
        /// <summary>
        /// Nullable, unlike HostNodeID: a fabric may have no node of its own, while it always has a
        /// host node number.
        /// </summary>
        public int? NodeID { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string IPAddress { get; set; }
    }

    public class UCSChassis
    {
        public long ID { get; set; }
        /// <summary>
        /// The long ID of the object above the chassis; nothing here records which type that object
        /// is.
        /// </summary>
        public long ParentID { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
    }

    public class UCSBlade
    {
        public long ID { get; set; }
        public long ParentID { get; set; }
        /// <summary>
        /// Null when the blade is not linked to a node.
        /// </summary>
        public int? NodeID { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string IPAddress { get; set; }
    }

    public class UCSFan
    {
        public long ID { get; set; }
        public long ParentID { get; set; }
        /// <summary>
        /// Read ParentID together with ParentType: the same long number may be a chassis ID or a
        /// fabric ID.
        /// </summary>
        public UcsParentType ParentType { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Power and Status stay text as stored, not enums.
        /// </summary>
        public string Power { get; set; }
        public int Module { get; set; }
    }

    public class UCSPsu
    {
        public long ID { get; set; }
        public long ParentID { get; set; }
        public UcsParentType ParentType { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// The same fields as UCSFan apart from Module.
        /// </summary>
        public string Power { get; set; }
    }

    public class UCSEvent
    {
        public long EventID { get; set; }
        public int HostNodeID { get; set; }
        public string DistinguishedName { get; set; }
        public string RelatedDn { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Severity is free text, not an enum.
        /// </summary>
        public string Severity { get; set; }
    }
}
