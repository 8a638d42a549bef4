using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ValteMex.JobEngine;

namespace ValteMex.NPM.Jobs
{
    public enum SnmpRequestType
    {
        Get,
        GetNext,
        GetSubTree
    }

    /// <summary>
    /// One OID to poll for an assigned poller (RequestID is the assignment id); OIDLabel is the
    /// OID whose values label the rows of a table poller.
    /// </summary>
    public class SnmpRequest
    {
        public string OID { get; set; }
        public Guid RequestID { get; set; }
        public SnmpRequestType RequestType { get; set; }
        public bool IsTransform { get; set; }
        public string OIDLabel { get; set; }
    }

    /// <summary>
    /// Where and how an SNMP poll job asks its requests.
    /// </summary>
    public class SnmpJobDescription
    {
        public string IPAddress { get; set; }
        public int SNMPPort { get; set; }
        public int SNMPVersion { get; set; }
        public int SNMPTimeout { get; set; }
        public List<SnmpRequest> Requests { get; set; }
    }

    /// <summary>
    /// The SNMP poll job that the job engine runs for custom pollers.
    /// </summary>
    public class SnmpJob
    {
        /// <summary>
        /// A job description of this job type whose configuration is the given description.
        /// </summary>
        public static JobDescription CreateJobDescription(SnmpJobDescription description)
        {
            return JobDescriptions.Create(typeof(SnmpJob), description);
        }
    }

    /// <summary>
    /// Where and how a discovery job discovers a node through the NPM discovery plug-in.
    /// </summary>
    public class DiscoveryJobDescription
    {
        public string IPAddress { get; set; }
        public int SNMPPort { get; set; }
        public int SNMPVersion { get; set; }
        public int SNMPTimeout { get; set; }
        public string NPMPluginAssemblyName { get; set; }
        public string NPMPluginTypeName { get; set; }
        public string SysObjectId { get; set; }
        public bool DoFullDiscovery { get; set; }
    }

    /// <summary>
    /// The job that discovers a node's interfaces and other objects.
    /// </summary>
    public class DiscoveryJob
    {
        public static JobDescription CreateJobDescription(DiscoveryJobDescription description)
        {
            return JobDescriptions.Create(typeof(DiscoveryJob), description);
        }
    }

    internal static class JobDescriptions
    {
        /// <summary>
        /// The job type's name and its configuration as XML.
        /// </summary>
        internal static JobDescription Create<T>(Type jobType, T configuration)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, configuration);
                return new JobDescription { TypeName = jobType.FullName, JobDetailConfiguration = writer.ToString() };
            }
        }
    }
}
