/*
 * Checks each custom poller parser, created by name through CustomPollerParserImpl. Counters turn
 * two totals into a rate per time unit, gauges divide by the unit's seconds, and enumerations map
 * raw values to labels. The fixed-format parsers turn plain values or hex strings into display
 * text and an optional number. Every parse uses the same fixed UTC instant, so times and rate
 * intervals can be checked exactly. Counter history comes either from a statistic built in memory
 * or from one recorded and read back through the status DAL.
 */
using System;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Jobs2;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class ParserTests
    {
        private static readonly DateTime Now = new DateTime(2026, 1, 2, 12, 0, 0, DateTimeKind.Utc);
        private readonly PluginFixture host;

        public ParserTests(PluginFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Wraps the value and its hex form in an SnmpOID. The poller id ties the result to that
        /// poller's time unit or enums, and last is the previous statistic a counter needs.
        /// </summary>
        private static CustomPollerStatistic Parse(string parser, object value, string hex = null, Guid poller = default(Guid), CustomPollerStatistic last = null)
        {
            var oid = new SnmpOID { Value = value, HexValue = hex };
            return CustomPollerParserImpl.CreateParser(parser).ParseValue(poller, oid, Now, last);
        }

        [Fact]
        public void CounterRateIsTakenFromTheTotalRecordedAtTheLastPoll()
        {
            CustomPoller poller = Pollers.Create("counter", CustomPollerType.COUNTER, timeUnit: 2);
            Guid assignment = Pollers.Assign(poller, PollerRows.Node("counter-node"));
            var status = host.Resolve<ICustomPollerStatusDAL>();
            // Parser names match regardless of case ("Counter" here, "counter" below). Both uint
            // and long values are accepted.
            CustomPollerStatistic first = Parse("Counter", 1000u, null, poller.CustomPollerID);
            // The first total is stored 60 seconds before Now, which gives the next parse its
            // interval.
            status.RecordScalarStatus(assignment, Now.AddSeconds(-60), first.AvgRate, first.Total, first.RawStatus, first.Status, true);

            CustomPollerStatistic last = status.GetLastStatus(assignment, null);
            CustomPollerStatistic second = Parse("counter", 1600L, null, poller.CustomPollerID, last);

            Assert.Equal(1000f, last.Total);
            // 600 more in 60 seconds is 600 per minute, the poller's time unit.
            Assert.Equal(600f, second.AvgRate);
            Assert.Equal(1600f, second.Total);
            // RawStatus carries the rate, not the total.
            Assert.Equal(600f, second.RawStatus);
        }

        [Theory]
        [InlineData(null, 700f, 0f)]
        [InlineData(900f, 700f, 0f)]
        [InlineData(100f, 700f, 10f)]
        public void CounterGivesNoRateWithoutAPreviousTotalOrWhenItWentDown(float? lastTotal, float current, float rate)
        {
            CustomPoller poller = Pollers.Create("counter-rules", CustomPollerType.COUNTER, timeUnit: 1);
            var last = new CustomPollerStatistic(Now.AddMinutes(-1), "previous") { Total = lastTotal };

            // With no previous total, or with a current total below the previous one, the rate is
            // 0. From 100 to 700 in one minute with unit 1, the rate is 600 / 60 = 10, so unit 1
            // counts per second. Total is always the current value.
            CustomPollerStatistic read = Parse("counter", current, null, poller.CustomPollerID, last);

            Assert.Equal(rate, read.AvgRate);
            Assert.Equal(current, read.Total);
        }

        [Fact]
        public void GaugeIsDividedByTheSecondsOfItsTimeUnit()
        {
            CustomPoller poller = Pollers.Create("gauge", CustomPollerType.RATE, timeUnit: 2);

            // As the counter test shows, unit 2 is per minute. So "120" becomes 120 / 60 = 2 for
            // both RawStatus and AvgRate.
            CustomPollerStatistic read = Parse("wirelessrate", "120", null, poller.CustomPollerID);

            Assert.Equal(2f, read.RawStatus);
            Assert.Equal(2f, read.AvgRate);
        }

        [Theory]
        [InlineData("1", "up", 1f)]
        [InlineData("9", "9", 9f)]
        [InlineData("n/a", "n/a", null)]
        public void EnumerationShowsTheLabelOrElseTheRawValue(string raw, string shown, float? number)
        {
            var enums = new CustomPollerEnums();
            // Only raw value "1" has a label.
            enums.Add("1", new CustomPollerEnum { Id = "1", RawValue = "1", TextValue = "up" });
            CustomPoller poller = Pollers.Create("enum", CustomPollerType.STATUS, enums: enums);

            // "1" shows its label "up" and the unlisted "9" shows itself. RawStatus is the parsed
            // number, or null when the value is not numeric, as with "n/a".
            CustomPollerStatistic read = Parse("enumeration", raw, null, poller.CustomPollerID);

            Assert.Equal(shown, read.Status);
            Assert.Equal(number, read.RawStatus);
        }

        /// <summary>
        /// MAC hex is grouped in fours with dots, and empty hex gives all zeros. IPv4 hex is
        /// left-padded, so "a0001" is read as 000a0001, giving 0.10.0.1. Thirty-two digits give
        /// IPv6: ip_address compresses it and ipv6_address writes it out in full. Time ticks are
        /// hundredths of a second, so 8640123 is 86401.23 s, one day and 1.23 s. high_bw multiplies
        /// by 1,000,000, false_true inverts true_false, and clean_mac drops separators.
        /// </summary>
        [Theory]
        [InlineData("mac_address", "", "00112233aabb", "0011.2233.aabb", null)]
        [InlineData("mac_address", "", "", "0000.0000.0000", null)]
        [InlineData("ip_address", "", "c0a80001", "192.168.0.1", null)]
        [InlineData("IP_Address", "", "a0001", "0.10.0.1", null)]
        [InlineData("ip_address", "", "20010db8000000000000000000000001", "2001:db8::1", null)]
        [InlineData("ipv6_address", "", "20010db8000000000000000000ff0001", "2001:0db8:0000:0000:0000:0000:00ff:0001", null)]
        [InlineData("true_false", 1, null, "True", 1f)]
        [InlineData("true_false", 2, null, "False", 2f)]
        [InlineData("false_true", 1, null, "False", 1f)]
        [InlineData("time_ticks", 8640123L, null, "1.00:00:01.2300000", 8640123f)]
        [InlineData("high_bw", "2.5", null, "2500000", 2500000f)]
        [InlineData("admin_status", 2, null, "Shutdown", 2f)]
        [InlineData("oper_status", 7, null, "LowerLayerDown", 7f)]
        [InlineData("text", "uplink", null, "uplink", null)]
        [InlineData("none", 42, null, "42", null)]
        [InlineData("clean_mac", "00:1a-2b.3c:4d:5e", null, "001a2b3c4d5e", null)]
        public void EachParserShowsAPolledValue(string parser, object value, string hex, string shown, float? number)
        {
            CustomPollerStatistic read = Parse(parser, value, hex);

            Assert.Equal(shown, read.Status);
            Assert.Equal(number, read.RawStatus);
            // Each parser stamps its statistic with the time passed in.
            Assert.Equal(Now, read.DateTime);
        }

        [Theory]
        [InlineData("bytevalue", typeof(NotImplementedException))]
        [InlineData("Rate", typeof(NotImplementedException))]
        [InlineData("no_such_parser", typeof(ArgumentOutOfRangeException))]
        public void ParsersThatDoNotExistAreRefused(string parser, Type error)
        {
            // "bytevalue" and "Rate" throw NotImplementedException, unlike "wirelessrate" above.
            // An unknown name throws ArgumentOutOfRangeException.
            Assert.Throws(error, () => CustomPollerParserImpl.CreateParser(parser));
        }
    }
}
