/*
 * Checks whether a device answers SNMP with the given credentials by sending a single get request
 * and reporting whether a usable reply arrived. The static entry point creates a new instance for
 * each check, because the reply callback writes its outcome into that instance's result field. The
 * request is asynchronous, so the caller's thread waits until the manager has no outstanding
 * queries and then reads the field.
 */
using ValteMex.NPM.Common;

using ValteMex.Logging;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.Net.SNMP;

namespace ValteMex.NPM.BusinessLayer
{
    public class SNMPValidate
    {
        private static readonly Log _log = new Log();
        /// <summary>
        /// Starts as false, so a query that finishes without calling the callback counts as a
        /// failed validation.
        /// </summary>
        private bool result = false;
        private SNMPVersion snmpVersion;

        public static bool ValidateSNMP(SNMPVersion snmpVersion, string ip, uint snmpPort, string community, string authKey, SNMPAuth authType, SNMPPriv privacyType, string privacyPassword, string context, string username)
        {
            using (_log.Block())
            {
                return new SNMPValidate().InternalValidateSNMP(snmpVersion, ip, snmpPort, community, authKey, authType, privacyType, privacyPassword, context, username);
            }
        }
        private bool InternalValidateSNMP(SNMPVersion snmpVersion, string ip, uint snmpPort, string community, string authKey, SNMPAuth authType, SNMPPriv privacyType, string privacyPassword, string context, string username)
        {
            _log.Debug("Preparing ValidateSNMP Request");
            this.snmpVersion = snmpVersion;
            SNMPManager manager = new SNMPManager();
            SNMPRequest request = new SNMPRequest();
            request.SNMPVersion = (int)snmpVersion;
            // Only sysObjectID.0 from the standard MIB-II system group is requested; any valid
            // response to it is enough to pass.
            request.OIDs.Add("1.3.6.1.2.1.1.2.0");
            request.IPAddress = ip;
            request.TargetPort = (int)snmpPort;

            SNMPReply.ReplyDelegate replyDelegate = new SNMPReply.ReplyDelegate(this.SNMPReply_Reply);
            request.SetCallbackDelegate(replyDelegate);

            // SNMPv3 authenticates with a session handle built from the user, auth, privacy and
            // context settings; other versions send only the community string.
            if (request.SNMPVersion == (int)SNMPVersion.V3)
            {
                CV3SessionHandle handle = new CV3SessionHandle();
                handle.Username = username;
                handle.AuthPassword = authKey;
                handle.AuthType = authType;
                handle.ContextName = context;
                handle.PrivacyType = privacyType;
                handle.PrivacyPassword = privacyPassword;
                request.SessionHandle = handle;
            }
            else
                request.Community = community;

            int iHandle = 0;
            string errMsg = string.Empty;
            // If the query cannot be started, the method returns false at once without waiting.
            if (!manager.BeginQuery(request, true, out iHandle, out errMsg))
                return false;

            // This busy-waits in 20 ms steps, blocking the calling thread until the manager
            // reports no queries left.
            while (manager.OutstandingQueries > 0)
                System.Threading.Thread.Sleep(20);

            return result;
        }

        void SNMPReply_Reply(SNMPResponse Response)
        {
            _log.Debug("Analizyng Snmp Validate response");
            // The first returned OID is checked; a missing response or OID counts as a failure.
            COID coid = Response == null ? null : Response.OIDs[0];

            if (Response == null || coid == null)
            {
                result = false;
                return;
            }

            // Any non-zero SNMP error number fails the check even when an OID came back.
            if (Response.ErrorNumber != 0)
            {
                result = false;
                return;
            }

            result = true;
        }
    }
}
