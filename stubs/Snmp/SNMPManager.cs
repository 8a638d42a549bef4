// Stand-in for the platform's SNMP manager: talks to agents through Debian's snmpget (package snmp).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ValteMex.Net.SNMP
{
    /// <summary>
    /// Sends GET requests by running snmpget (appSettings SnmpGetPath, default /usr/bin/snmpget)
    /// with one try and the timeout from appSettings SNMPTimeout (milliseconds, default 2000), and
    /// hands each outcome to the request's callback.
    /// </summary>
    public class SNMPManager
    {
        private static int lastHandle;
        private int outstanding;

        /// <summary>
        /// Queries started whose callback has not yet returned.
        /// </summary>
        public int OutstandingQueries
        {
            get { return Volatile.Read(ref outstanding); }
        }

        /// <summary>
        /// Starts the query: on a background thread when asynchronous is true, otherwise it has
        /// finished (callback included) when this returns. Returns false with errMsg when the
        /// request cannot be sent.
        /// </summary>
        public bool BeginQuery(SNMPRequest request, bool asynchronous, out int handle, out string errMsg)
        {
            handle = 0;
            errMsg = string.Empty;
            if (request == null || request.OIDs.Count == 0 || string.IsNullOrEmpty(request.IPAddress)
                || request.SNMPVersion < 1 || request.SNMPVersion > 3)
            {
                errMsg = "The request needs an address, at least one OID and SNMP version 1, 2 or 3.";
                return false;
            }

            int timeout;
            if (!int.TryParse(ConfigurationManager.AppSettings["SNMPTimeout"], out timeout) || timeout <= 0)
                timeout = 2000;
            string path = ConfigurationManager.AppSettings["SnmpGetPath"];
            string arguments = BuildArguments(request, timeout);

            handle = Interlocked.Increment(ref lastHandle);
            Interlocked.Increment(ref outstanding);
            ThreadStart run = () => Run(request, string.IsNullOrEmpty(path) ? "/usr/bin/snmpget" : path, arguments, timeout);
            if (asynchronous)
                new Thread(run) { IsBackground = true }.Start();
            else
                run();
            return true;
        }

        private void Run(SNMPRequest request, string path, string arguments, int timeout)
        {
            try
            {
                SNMPResponse response;
                try
                {
                    response = Query(request, path, arguments, timeout);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("snmpget could not be run: " + ex.Message, "ERROR");
                    response = null;
                }
                if (request.Callback != null)
                    request.Callback(response);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SNMP reply callback failed: " + ex, "ERROR");
            }
            finally
            {
                Interlocked.Decrement(ref outstanding);
            }
        }

        private static SNMPResponse Query(SNMPRequest request, string path, string arguments, int timeout)
        {
            var info = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // snmpget gives up by itself after the timeout; the margin only bounds a hung child.
                bool exited = process.WaitForExit(timeout + 5000);
                if (!exited)
                    process.Kill();
                process.WaitForExit();

                var response = new SNMPResponse();
                if (!exited || process.ExitCode != 0)
                {
                    response.ErrorNumber = exited ? process.ExitCode : 1;
                    Trace.WriteLine("snmpget " + request.IPAddress + ":" + request.TargetPort + " failed: " + error.Result.Trim(), "WARN");
                    foreach (string oid in request.OIDs)
                        response.OIDs.Add(new COID(oid, null));
                    return response;
                }

                // -OnQ prints ".oid = value"; a value may run on over further lines.
                foreach (string line in output.Result.Split('\n'))
                {
                    int separator = line.IndexOf(" = ", StringComparison.Ordinal);
                    if (line.StartsWith(".", StringComparison.Ordinal) && separator > 0)
                        response.OIDs.Add(new COID(line.Substring(1, separator - 1), line.Substring(separator + 3)));
                    else if (response.OIDs.Count > 0 && line.Length > 0)
                        response.OIDs[response.OIDs.Count - 1].Value += "\n" + line;
                }
                return response.OIDs.Count == 0 ? null : response;
            }
        }

        private static string BuildArguments(SNMPRequest request, int timeout)
        {
            var args = new List<string>();
            if (request.SNMPVersion == 3)
            {
                CV3SessionHandle session = request.SessionHandle ?? new CV3SessionHandle();
                bool auth = session.AuthType != SNMPAuth.None;
                bool priv = auth && session.PrivacyType != SNMPPriv.None;
                args.AddRange(new[] { "-v3", "-u", session.Username, "-l", priv ? "authPriv" : auth ? "authNoPriv" : "noAuthNoPriv" });
                if (auth)
                    args.AddRange(new[] { "-a", session.AuthType.ToString(), "-A", session.AuthPassword });
                if (priv)
                    args.AddRange(new[] { "-x", session.PrivacyType.ToString(), "-X", session.PrivacyPassword });
                if (!string.IsNullOrEmpty(session.ContextName))
                    args.AddRange(new[] { "-n", session.ContextName });
            }
            else
                args.AddRange(new[] { request.SNMPVersion == 1 ? "-v1" : "-v2c", "-c", request.Community });

            // Numeric OIDs, no type names, numeric enums and timeticks; one try.
            args.AddRange(new[] { "-OnQet", "-t", (timeout / 1000.0).ToString(CultureInfo.InvariantCulture), "-r", "0" });
            args.Add(request.IPAddress + ":" + request.TargetPort.ToString(CultureInfo.InvariantCulture));
            args.AddRange(request.OIDs);
            return string.Join(" ", args.Select(Quote));
        }

        /// <summary>
        /// Quotes one argument the way Mono splits ProcessStartInfo.Arguments on Unix.
        /// </summary>
        private static string Quote(string arg)
        {
            return "\"" + (arg ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
