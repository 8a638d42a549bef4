using System;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Jobs2;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    public class ParserTests
    {
        private static CustomPollerStatistic Parse(string parser, object value, string hex = null)
        {
            var oid = new SnmpOID { Value = value, HexValue = hex };
            return CustomPollerParserImpl.CreateParser(parser).ParseValue(Guid.NewGuid(), oid, new DateTime(2026, 1, 2), null);
        }

        [Theory]
        [InlineData("mac_address", "00112233aabb", "0011.2233.aabb")]
        [InlineData("ip_address", "c0a80001", "192.168.0.1")]
        [InlineData("IP_Address", "a0001", "0.10.0.1")]
        public void HexParsersFormatTheAddress(string parser, string hex, string expected)
        {
            Assert.Equal(expected, Parse(parser, hex, hex).Status);
        }

        [Fact]
        public void UnknownParserNameIsRejected()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => CustomPollerParserImpl.CreateParser("no_such_parser"));
        }
    }
}
