/*
 * Turns one polled SNMP value into a CustomPollerStatistic, with each class overriding ParseValue
 * for one kind of value: flags, MAC addresses, time ticks, high-capacity bandwidth, and interface
 * admin or operational status. Every parser stamps the result with the given readTime and puts a
 * readable form in readDisplayValue. All but the MAC parser also set a numeric readValue. Only the
 * true/false parser carries state, an invert flag fixed at construction.
 */
using System;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Jobs2;
using Microsoft.VisualBasic;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
	internal class TrueFalseCustomPollerParser : CustomPollerParserImpl
	{
		bool invert;
		
		public TrueFalseCustomPollerParser(bool invert)
		{
			this.invert = invert;
		}
		
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			// Conversion.Val reads the leading numeric part of the value's string form, so "2"
			// gives 2 and text with no leading digits gives 0; readValue keeps this integer.
			int truthiness = System.Convert.ToInt32(Conversion.Val(currentValue.Value));
			// The flag is true only above 1, and invert flips it: value 2 shows True and value 1
			// shows False, and with invert set those become False and True.
			bool result = (truthiness > 1) ^ this.invert;

			return new CustomPollerStatistic(
				readTime: readTime,
				readValue: truthiness,
				readDisplayValue: result.ToString()
				);
		}
	}
	
	internal class CleanMacCustomPollerParser : CustomPollerParserImpl
	{
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			var val = currentValue.Value.ToString();
			
			// Dropping the separators makes dotted, colon and hyphen forms match, e.g. 00:1A-2B.3C
			// becomes 001A2B3C; only the display value is set.
			val = val.Replace(".", string.Empty)
				            .Replace(":", string.Empty)
				            .Replace("-", string.Empty);
			
			return new CustomPollerStatistic(readTime: readTime, readDisplayValue: val.ToString());
		}
	}
	
	internal class TimeTicksCustomPollerParser : CustomPollerParserImpl
	{
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			var ticks = System.Convert.ToInt64(currentValue.Value);
			// SNMP TimeTicks count hundredths of a second, so times 10 gives milliseconds: 360000
			// ticks is 3600000 ms, shown as 01:00:00.
			var ts = System.TimeSpan.FromMilliseconds(ticks * 10);
			
			return new CustomPollerStatistic(readTime: readTime, readValue: ticks, readDisplayValue: ts.ToString());
		}
	}
	
	internal class HighBandwidthCustomPollerParser : CustomPollerParserImpl
	{
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			var val = System.Convert.ToDouble(currentValue.Value);
			
			// High-capacity counters are always expressed in terms of Mb/s
			// the high capacity counter parsers generate values
			// in b/s
			var bitsPerSecond = (float)(val * 1000000);
			// The converted rate fills the average, value and display alike, e.g. 2.5 becomes
			// 2500000.
			return new CustomPollerStatistic(readTime: readTime, readAverage: bitsPerSecond, readValue: bitsPerSecond, readDisplayValue: bitsPerSecond.ToString());
		}
	}
	
	internal class AdminStatusCustomPollerParser : CustomPollerParserImpl
	{
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			int val = System.Convert.ToInt32(currentValue.Value);
			
			var status = this.EncodeAdminStatus(val);
			
			return new CustomPollerStatistic(readTime: readTime, readValue: val, readDisplayValue: status.ToString());
		}
		
		private ObjectStatus EncodeAdminStatus(int value)
		{
			switch (value) {
				case 1:
					return ObjectStatus.Up;
				case 2:
					return ObjectStatus.Shutdown;
				case 3:
					return ObjectStatus.Testing;
				default:
					// Only codes 1 to 3 are mapped; any other code shows as Unknown while
					// readValue still holds the raw number.
					return ObjectStatus.Unknown;
			}
		}
	}
	
	
	
	internal class OperationalStatusCustomPollerParser : CustomPollerParserImpl
	{
		public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
		{
			int val = System.Convert.ToInt32(currentValue.Value);
			
			var status = this.EncodeOperationalStatus(val);
			
			return new CustomPollerStatistic(readTime: readTime, readValue: val, readDisplayValue: status.ToString());
		}
		
		private ObjectStatus EncodeOperationalStatus(int value)
		{
			switch (value) {
				case 1:
					return ObjectStatus.Up;
				case 2:
					return ObjectStatus.Down;
				case 3:
					return ObjectStatus.Testing;
				case 4:
					// Code 4 and any code outside 1 to 7 both display Unknown; only readValue
					// tells them apart.
					return ObjectStatus.Unknown;
				case 5:
					return ObjectStatus.Dormant;
				case 6:
					return ObjectStatus.NotPresent;
				case 7:
					return ObjectStatus.LowerLayerDown;
				default:
					return ObjectStatus.Unknown;
			}
		}
	}
}
