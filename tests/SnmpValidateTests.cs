/*
 * Integration tests that start a local snmpd as an xUnit class fixture and check that
 * SNMPValidate.ValidateSNMP answers true for correct v1, v2c and v3 credentials and false, within
 * a time bound, for wrong credentials or a port with no agent. The fixture's constructor starts
 * the agent, gathers its output into a locked log, then probes it through the same Validate helper
 * the tests use until it answers or about ten seconds pass. Dispose kills the process and deletes
 * the temporary directory. One fixture instance serves every test in the class.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ValteMex.Net.SNMP;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Runs Debian's snmpd from snmpd.conf on 127.0.0.1:16161 with a fresh persistent directory,
    /// waits until it answers, and kills it on dispose.
    /// </summary>
    public sealed class SnmpAgentFixture : IDisposable
    {
        public const int Port = 16161;
        /// <summary>
        /// The GUID suffix gives each fixture its own directory, so snmpd's persistent files never
        /// carry over from an earlier run; Dispose deletes it recursively.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "npm-snmpd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output handlers run on other threads, so every read or write of this log locks on
        /// it.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process agent;

        public SnmpAgentFixture()
        {
            Directory.CreateDirectory(directory);
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snmpd.conf");
            // -f keeps snmpd in the foreground so this Process is the agent itself and Kill
            // reaches it, -Lo logs to stdout, which feeds the log, and -C reads only the
            // snmpd.conf passed with -c.
            var info = new ProcessStartInfo("/usr/sbin/snmpd", string.Format("-f -Lo -C -c \"{0}\" --persistentDir=\"{1}\" -p \"{2}\"",
                config, directory, Path.Combine(directory, "snmpd.pid")))
            {
                // Redirecting output requires UseShellExecute to be false.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            agent = Process.Start(info);
            agent.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            agent.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            // Reading starts only after both handlers are attached, so no early lines are lost.
            agent.BeginOutputReadLine();
            agent.BeginErrorReadLine();

            // Up to about 10 s: each try waits at most the configured SNMP timeout.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            // A probe sent before the port is open just returns false, and the loop retries after
            // 100 ms.
            while (agent.HasExited || !SnmpValidateTests.Validate(SNMPVersion.V2c, Port, "npmtest", null, null))
            {
                if (agent.HasExited || DateTime.UtcNow > deadline)
                {
                    // Dispose kills the agent and deletes the directory before throwing, because a
                    // failed constructor hands no object to anyone who could dispose it.
                    Dispose();
                    lock (log)
                        throw new InvalidOperationException("snmpd did not answer on port " + Port + ":\n" + log);
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // WaitForExit caps the wait at five seconds before the directory is deleted.
            if (!agent.HasExited)
            {
                agent.Kill();
                agent.WaitForExit(5000);
            }
            agent.Dispose();
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// SNMPValidate.ValidateSNMP against a real agent.
    /// </summary>
    public class SnmpValidateTests : IClassFixture<SnmpAgentFixture>
    {
        /// <summary>
        /// No agent listens here, so the request goes unanswered and runs into the timeout.
        /// </summary>
        private const int NoAgentPort = 16169;

        /// <summary>
        /// v1 and v2c authenticate by community; v3 passes no community and uses the auth and
        /// privacy passwords of user npmv3.
        /// </summary>
        [Theory]
        [InlineData(SNMPVersion.V1, "npmtest", null, null)]
        [InlineData(SNMPVersion.V2c, "npmtest", null, null)]
        [InlineData(SNMPVersion.V3, null, "authpass123", "privpass123")]
        public void RightCredentialsAnswerTrue(SNMPVersion version, string community, string authKey, string privacyPassword)
        {
            Assert.True(Validate(version, SnmpAgentFixture.Port, community, authKey, privacyPassword));
        }

        [Theory]
        [InlineData(SNMPVersion.V2c, SnmpAgentFixture.Port, "wrongcommunity", null, null)]
        [InlineData(SNMPVersion.V3, SnmpAgentFixture.Port, null, "wrongpass123", "privpass123")]
        [InlineData(SNMPVersion.V2c, NoAgentPort, "npmtest", null, null)]
        public void WrongCredentialsOrNoAgentAnswerFalseWithinTimeout(SNMPVersion version, int port, string community, string authKey, string privacyPassword)
        {
            int timeout;
            // Falls back to 2000 ms when the setting is missing or not an integer.
            if (!int.TryParse(ConfigurationManager.AppSettings["SNMPTimeout"], out timeout))
                timeout = 2000;
            var watch = Stopwatch.StartNew();

            bool answer = Validate(version, port, community, authKey, privacyPassword);

            Assert.False(answer);
            // The margin covers starting snmpget; the request itself gives up after the timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 0, timeout + 2000);
        }

        /// <summary>
        /// Asks the agent on 127.0.0.1 as SNMPValidate's callers do; v3 uses the user npmv3 with
        /// SHA and AES.
        /// </summary>
        internal static bool Validate(SNMPVersion version, int port, string community, string authKey, string privacyPassword)
        {
            // The fixture's readiness probe and every test go through here, so host, algorithms
            // and v3 user are the same in each.
            return SNMPValidate.ValidateSNMP(version, "127.0.0.1", (uint)port, community, authKey,
                SNMPAuth.SHA, SNMPPriv.AES, privacyPassword, string.Empty, "npmv3");
        }
    }
}
