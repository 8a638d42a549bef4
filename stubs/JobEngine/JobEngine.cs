// Stand-in for the platform's job engine (a server that commands polling engines on other
// machines): it keeps scheduled jobs in memory and never runs them.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ValteMex.JobEngine.Contract2;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.JobEngine
{
    public enum AddressType
    {
        IP,
        HostName
    }

    /// <summary>
    /// The address of the node a job works on.
    /// </summary>
    public class HostAddress
    {
        public HostAddress(string address, AddressType type)
        {
            Address = address;
            Type = type;
        }

        public string Address { get; private set; }
        public AddressType Type { get; private set; }
    }

    /// <summary>
    /// SNMP credentials of a job, encrypted with the engine's public key.
    /// </summary>
    public class Credential
    {
        public Credential(SnmpCredentialsV2 credentials, RSACryptoServiceProvider rsa)
        {
            string plain = string.Join("\n", new[]
            {
                credentials.CommunityString, credentials.SNMPv3UserName, credentials.SNMPv3AuthMethod,
                credentials.SNMPv3AuthPassword, credentials.SNMPv3PrivMethod, credentials.SNMPv3PrivPassword
            });
            byte[] bytes = Encoding.UTF8.GetBytes(plain);
            var blocks = new List<byte[]>();
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += 100)
            {
                int length = Math.Min(100, bytes.Length - offset);
                var block = new byte[length];
                Array.Copy(bytes, offset, block, 0, length);
                blocks.Add(rsa.Encrypt(block, true));
            }
            EncryptedBlocks = blocks;
        }

        /// <summary>
        /// The credential text in blocks encrypted with RSA-OAEP.
        /// </summary>
        public IList<byte[]> EncryptedBlocks { get; private set; }
    }

    /// <summary>
    /// What a job does, where and with which credentials.
    /// </summary>
    public class JobDescription
    {
        public string TypeName { get; set; }
        public string JobDetailConfiguration { get; set; }
        public HostAddress TargetNode { get; set; }
        public TimeSpan Timeout { get; set; }
        public string LegacyEngine { get; set; }
        public string JobNamespace { get; set; }
        public Credential Credential { get; set; }
    }

    /// <summary>
    /// A job description run every Frequency; results go to the events endpoint.
    /// </summary>
    public class ScheduledJob
    {
        public ScheduledJob(JobDescription job, TimeSpan frequency, string eventsEndpoint, string state)
        {
            Job = job;
            Frequency = frequency;
            EventsEndpoint = eventsEndpoint;
            State = state;
        }

        public JobDescription Job { get; private set; }
        public TimeSpan Frequency { get; private set; }
        public string EventsEndpoint { get; private set; }
        public string State { get; private set; }
    }

    /// <summary>
    /// Gives access to the job scheduler of the job engine.
    /// </summary>
    public static class JobScheduler
    {
        private static readonly Dictionary<Guid, ScheduledJob> jobs = new Dictionary<Guid, ScheduledJob>();
        private static readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);

        public static IJobSchedulerHelper GetInstance()
        {
            return new Helper();
        }

        private sealed class Helper : IJobSchedulerHelper
        {
            public Guid AddJob(ScheduledJob job)
            {
                if (job == null)
                    throw new ArgumentNullException("job");
                Guid id = Guid.NewGuid();
                lock (jobs)
                    jobs[id] = job;
                return id;
            }

            public void UpdateJob(Guid jobId, ScheduledJob job)
            {
                lock (jobs)
                {
                    if (!jobs.ContainsKey(jobId))
                        throw new ArgumentOutOfRangeException("jobId", "Job " + jobId + " is not scheduled");
                    jobs[jobId] = job;
                }
            }

            public void UpdateJob(Guid jobId, ScheduledJob job, bool executeImmediately)
            {
                UpdateJob(jobId, job);
            }

            public void RemoveJob(Guid jobId)
            {
                lock (jobs)
                {
                    if (!jobs.Remove(jobId))
                        throw new ArgumentOutOfRangeException("jobId", "Job " + jobId + " is not scheduled");
                }
            }

            public string GetPublicKey()
            {
                return key.ToXmlString(false);
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace ValteMex.JobEngine.Contract2
{
    /// <summary>
    /// A connection to the job scheduler; dispose it after use.
    /// </summary>
    public interface IJobSchedulerHelper : IDisposable
    {
        Guid AddJob(JobEngine.ScheduledJob job);
        void UpdateJob(Guid jobId, JobEngine.ScheduledJob job);
        void UpdateJob(Guid jobId, JobEngine.ScheduledJob job, bool executeImmediately);
        void RemoveJob(Guid jobId);
        string GetPublicKey();
    }
}

namespace ValteMex.Orion.Core.BusinessLayer.Jobs
{
    /// <summary>
    /// The business layer's way to the job engine's scheduler.
    /// </summary>
    public static class JobScheduler
    {
        public static IJobSchedulerHelper GetInstance()
        {
            return JobEngine.JobScheduler.GetInstance();
        }
    }
}
