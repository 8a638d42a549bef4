// Stand-in for the platform's common models: nodes, interfaces, volumes, pollers, engines, web resources
// and SNMP credentials, with only the members this plug-in uses.
using System;

namespace ValteMex.Orion.Core.Common.Models
{
    /// <summary>
    /// The status values of nodes and interfaces.
    /// </summary>
    public enum ObjectStatus
    {
        Unknown = 0,
        Up = 1,
        Down = 2,
        Warning = 3,
        Shutdown = 4,
        Testing = 5,
        Dormant = 6,
        NotPresent = 7,
        LowerLayerDown = 8,
        Unmanaged = 9
    }

    /// <summary>
    /// SNMP read credentials of a node, v1/v2c community or v3 user.
    /// </summary>
    public class SnmpCredentials
    {
        public string CommunityString { get; set; }
        public string SNMPv3UserName { get; set; }
        public string SNMPv3AuthMethod { get; set; }
        public string SNMPv3AuthPassword { get; set; }
        public string SNMPv3PrivMethod { get; set; }
        public string SNMPv3PrivPassword { get; set; }
    }

    /// <summary>
    /// A copy of node credentials in the form that job credentials are made from.
    /// </summary>
    public class SnmpCredentialsV2 : SnmpCredentials
    {
        public SnmpCredentialsV2(SnmpCredentials credentials)
        {
            if (credentials == null)
                return;
            CommunityString = credentials.CommunityString;
            SNMPv3UserName = credentials.SNMPv3UserName;
            SNMPv3AuthMethod = credentials.SNMPv3AuthMethod;
            SNMPv3AuthPassword = credentials.SNMPv3AuthPassword;
            SNMPv3PrivMethod = credentials.SNMPv3PrivMethod;
            SNMPv3PrivPassword = credentials.SNMPv3PrivPassword;
        }
    }

    /// <summary>
    /// A monitored node.
    /// </summary>
    public class Node
    {
        public int Id { get; set; }

        public int ID
        {
            get { return Id; }
            set { Id = value; }
        }

        public string Name { get; set; }
        public string IpAddress { get; set; }
        public bool UnManaged { get; set; }
        public int EngineID { get; set; }
        public int SNMPPort { get; set; }
        public int SNMPVersion { get; set; }
        public TimeSpan StatCollection { get; set; }
        public string SysObjectID { get; set; }
        public SnmpCredentials ReadOnlyCredentials { get; set; }
        public Interfaces Interfaces { get; set; } = new Interfaces();
        public Volumes Volumes { get; set; } = new Volumes();
    }

    public class Nodes : Collection<int, Node>
    {
        protected override int GetKey(Node item)
        {
            return item.Id;
        }
    }

    /// <summary>
    /// A network interface of a node.
    /// </summary>
    public class Interface
    {
        public int InterfaceID { get; set; }

        public int ID
        {
            get { return InterfaceID; }
            set { InterfaceID = value; }
        }

        public int NodeID { get; set; }
        public int InterfaceIndex { get; set; }
        public string InterfaceName { get; set; }
        public string Caption { get; set; }
        public int InterfaceType { get; set; }
        public int InterfaceSubType { get; set; }
        public int Status { get; set; }
        public bool UnManaged { get; set; }
        public int PollInterval { get; set; }
        /// <summary>Statistics collection interval in minutes.</summary>
        public int StatCollection { get; set; }
    }

    public class Interfaces : Collection<int, Interface>
    {
        protected override int GetKey(Interface item)
        {
            return item.InterfaceID;
        }
    }

    /// <summary>
    /// A volume (disk or memory) of a node.
    /// </summary>
    public class Volume
    {
        public int VolumeID { get; set; }
        public string Caption { get; set; }
    }

    public class Volumes : Collection<int, Volume>
    {
        protected override int GetKey(Volume item)
        {
            return item.VolumeID;
        }
    }

    public class Poller
    {
        public int PollerID { get; set; }
        public string PollerType { get; set; }
        public string NetObject { get; set; }
    }

    public class Pollers : Collection<int, Poller>
    {
        protected override int GetKey(Poller item)
        {
            return item.PollerID;
        }
    }

    /// <summary>
    /// A poller type assigned to one net object (type letter and id).
    /// </summary>
    public class PollerAssignment
    {
        public string PollerType { get; set; }
        public string NetObjectType { get; set; }
        public int NetObjectID { get; set; }
    }

    /// <summary>
    /// A polling engine.
    /// </summary>
    public class JobEngineInfo
    {
        public string HostName { get; set; }
    }

    /// <summary>
    /// A resource placed on a web view.
    /// </summary>
    public class WebResource
    {
        public int ResourceID { get; set; }
        public int ViewID { get; set; }
        public string ResourceName { get; set; }
    }

    public class WebResources : Collection<int, WebResource>
    {
        protected override int GetKey(WebResource item)
        {
            return item.ResourceID;
        }
    }
}
