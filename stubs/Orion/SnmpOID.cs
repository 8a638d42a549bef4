// Stand-in for the platform's SNMP job result value: one polled OID with its value.
namespace ValteMex.Orion.Core.Jobs2
{
    /// <summary>
    /// A polled OID: its value as the agent gave it and the value's bytes as hex digits.
    /// </summary>
    public class SnmpOID
    {
        public string OID { get; set; }
        public object Value { get; set; }
        public string HexValue { get; set; }
    }
}
