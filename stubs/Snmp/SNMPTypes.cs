// Stand-in for the platform's SNMP manager (request, session and protocol types); the manager talks
// to agents through Debian's snmpget.
using System.Collections.Generic;

namespace ValteMex.Net.SNMP
{
    /// <summary>
    /// SNMP protocol versions; cast to int they give the version number the request carries.
    /// </summary>
    public enum SNMPVersion
    {
        V1 = 1,
        V2c = 2,
        V3 = 3
    }

    /// <summary>
    /// SNMPv3 authentication protocols.
    /// </summary>
    public enum SNMPAuth
    {
        None,
        MD5,
        SHA
    }

    /// <summary>
    /// SNMPv3 privacy (encryption) protocols.
    /// </summary>
    public enum SNMPPriv
    {
        None,
        DES,
        AES
    }

    /// <summary>
    /// The SNMPv3 user, its keys and the context a v3 request is sent with.
    /// </summary>
    public class CV3SessionHandle
    {
        public string Username { get; set; }
        public string AuthPassword { get; set; }
        public SNMPAuth AuthType { get; set; }
        public string ContextName { get; set; }
        public SNMPPriv PrivacyType { get; set; }
        public string PrivacyPassword { get; set; }
    }

    /// <summary>
    /// A GET request: the OIDs to read, the agent's address and port, and the credentials (the
    /// community for versions 1 and 2, the session handle for version 3).
    /// </summary>
    public class SNMPRequest
    {
        /// <summary>
        /// 1, 2 (v2c) or 3, as given by casting an <see cref="SNMP.SNMPVersion"/>.
        /// </summary>
        public int SNMPVersion { get; set; }
        public List<string> OIDs { get; } = new List<string>();
        public string IPAddress { get; set; }
        public int TargetPort { get; set; }
        public string Community { get; set; }
        public CV3SessionHandle SessionHandle { get; set; }

        internal SNMPReply.ReplyDelegate Callback { get; private set; }

        /// <summary>
        /// Sets the delegate the manager calls once with the reply or the failure.
        /// </summary>
        public void SetCallbackDelegate(SNMPReply.ReplyDelegate callback)
        {
            Callback = callback;
        }
    }

    /// <summary>
    /// Holds the signature of the callback that receives a request's reply.
    /// </summary>
    public static class SNMPReply
    {
        /// <summary>
        /// Receives the agent's answer, a failure (nonzero error number), or null when no reply
        /// could be read at all.
        /// </summary>
        public delegate void ReplyDelegate(SNMPResponse response);
    }

    /// <summary>
    /// The outcome of a request. ErrorNumber is 0 when the agent answered, with one COID per value
    /// it sent; otherwise it is snmpget's exit status (1: no answer in time, or authentication
    /// failed; 2: the agent answered with an SNMP error) and OIDs lists the requested OIDs
    /// without values.
    /// </summary>
    public class SNMPResponse
    {
        public int ErrorNumber { get; set; }
        public List<COID> OIDs { get; } = new List<COID>();
    }

    /// <summary>
    /// One OID (numeric, without a leading dot) and its value as snmpget printed it, null when the
    /// request failed.
    /// </summary>
    public class COID
    {
        public COID(string oid, string value)
        {
            OID = oid;
            Value = value;
        }

        public string OID { get; private set; }
        public string Value { get; internal set; }
    }
}
