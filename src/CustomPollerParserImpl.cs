/*
 * Turns one raw SNMP value into a CustomPollerStatistic, using the parser type configured for a
 * custom poller. CreateParser maps a parser name to a concrete subclass, and every subclass
 * implements ParseValue with the same signature. Callers pass in the previous statistic so that
 * counters can produce a rate. The enumeration, counter and gauge parsers come from the plugin's
 * Unity container because they need injected DAL properties; all other parsers are built directly.
 * The text parsers mostly reformat the value's hex or string form, and the numeric parsers scale
 * the value by the poller's time unit.
 */
using System.Text;
using System;
using ValteMex.Orion.Core.Common;
using System.Net;
using ValteMex.NPM.Common.Models;
using Unity;
using ValteMex.Orion.Core.Jobs2;


namespace ValteMex.NPM.BusinessLayer
{
    internal abstract class CustomPollerParserImpl
    {
        public abstract CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue);

        /// <summary>
        /// The name is matched case-insensitively, so "Counter" and "counter" select the same
        /// parser; a null name throws from ToLowerInvariant.
        /// </summary>
        public static CustomPollerParserImpl CreateParser(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "none":
                    return new NoneCustomPollerParser();
                case "text":
                    return new TextCustomPollerParser();
                case "enumeration":
                    // Resolving from the container fills in the [Dependency] properties, and the
                    // cast only succeeds if the registered implementation derives from
                    // CustomPollerParserImpl.
                    return (CustomPollerParserImpl)NPMBusinessLayerPlugin.Container.Resolve<IEnumerationCustomPollerParser>();
                case "mac_address":
                    return new MacAddressCustomPollerParser();
                case "ip_address":
                    return new IPAddressCustomPollerParser();
                case "ipv6_address":
                    return new IPv6AddressCustomPollerParser();
                case "counter":
                    return (CustomPollerParserImpl)NPMBusinessLayerPlugin.Container.Resolve<ICounterCustomPollerParser>();
                case "gauge":
                // The wireless rate names are parsed in the same way as a plain gauge.
                case "wirelessrate":
                case "wirelessrateset":
                    return (CustomPollerParserImpl)NPMBusinessLayerPlugin.Container.Resolve<IGaugeCustomPollerParser>();
                case "true_false":
                    // The constructor flag tells the shared true/false parser which of the two
                    // mappings to use.
                    return new TrueFalseCustomPollerParser(true);
                case "false_true":
                    return new TrueFalseCustomPollerParser(false);
                case "clean_mac":
                    return new CleanMacCustomPollerParser();
                case "time_ticks":
                    return new TimeTicksCustomPollerParser();
                case "high_bw":
                    return new HighBandwidthCustomPollerParser();
                case "admin_status":
                    return new AdminStatusCustomPollerParser();
                case "oper_status":
                    return new OperationalStatusCustomPollerParser();
                case "bytevalue":
                // These names are recognised but throw NotImplementedException, unlike unknown
                // names, which throw ArgumentOutOfRangeException.
                case "rate":
                    throw new NotImplementedException(string.Format("Parser {0} is not yet implemented.", name));
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Parser {0} is unknown.", name));
            }

        }
    }

    internal class NoneCustomPollerParser : CustomPollerParserImpl
    {
        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            return new CustomPollerStatistic(readTime, currentValue.Value.ToString());
        }
    }

    internal class TextCustomPollerParser : CustomPollerParserImpl
    {
        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            return new CustomPollerStatistic(readTime, currentValue.Value.ToString());
        }
    }

    internal class EnumerationCustomPollerParser : CustomPollerParserImpl, IEnumerationCustomPollerParser
    {
        private ICustomPollerEnumDAL customPollerEnumDAL;

        [Dependency]
        public ICustomPollerEnumDAL CustomPollerEnumDAL
        {
	        get { return customPollerEnumDAL; }
	        set { customPollerEnumDAL = value; }
        }

        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            // The raw value's text is the lookup key for the enumeration label defined for this
            // poller.
            string val = this.CustomPollerEnumDAL.GetCustomPollerEnumValue(customPollerId, currentValue.Value.ToString());

            // If no label is found, the raw text is used, so the statistic always carries a
            // non-empty string whenever the value has text.
            if (String.IsNullOrEmpty(val))
            {
                val = String.Format("{0}", currentValue.Value.ToString());
            }

            float currentFloatValue = 0f;
            // When the raw value parses as a float, the numeric value is stored together with the
            // label; for example, a raw value "2" with the label "up" keeps both 2 and "up".
            if (float.TryParse(currentValue.Value.ToString(), out currentFloatValue))
            {
                return new CustomPollerStatistic(readTime, currentFloatValue, val);
            }

            return new CustomPollerStatistic(readTime, val);
        }
    }


    internal class MacAddressCustomPollerParser : CustomPollerParserImpl
    {
        public override ValteMex.NPM.Common.Models.CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            // The hex form is grouped four characters at a time; an empty hex value becomes the
            // all-zero address.
            string val = currentValue.HexValue.ToString();

            if (string.IsNullOrEmpty(val))
            {
                return new ValteMex.NPM.Common.Models.CustomPollerStatistic(readTime, "0000.0000.0000");
            }

            StringBuilder sb = new StringBuilder(14);
            for (int i = 0; i < val.Length; i++)
            {
                sb.Append(val[i]);
                // A dot goes after every fourth character. For example, "001122334455" builds
                // "0011.2233.4455.", and the Trim call below removes the trailing dot.
                if (i > 0 && (i + 1) % 4 == 0)
                    sb.Append('.');
            }

            return new ValteMex.NPM.Common.Models.CustomPollerStatistic(readTime, sb.ToString().Trim(new[] { '.' }));
        }
    }

    internal class IPAddressCustomPollerParser : CustomPollerParserImpl
    {
        public override ValteMex.NPM.Common.Models.CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            StringBuilder sb = new StringBuilder(17);
            char? sep = null;
            string hexValue = currentValue.HexValue.ToString();
            // Anything longer than 8 hex digits (4 bytes) is handed to the IPv6 parser, which
            // returns the compressed form.
            if (hexValue.Length > 8)
            {
                //it is IPv6 address
                IPv6CompressedAddressCustomPollerParser parser = new IPv6CompressedAddressCustomPollerParser();
                return parser.ParseValue(customPollerId, currentValue, readTime, lastValue);
            }
            if (hexValue.Length < 8)
            {
                //SNMP occasionally returns the leading part of the IP as 0, we need to fill it to the correct length
                hexValue = hexValue.PadLeft(8, '0');
            }

            for (int i = 0; i <= hexValue.Length - 1; i += 2)
            {
                // The separator is skipped on the first pass, so dots only go between octets.
                if (sep != null)
                    sb.Append(sep);
                else
                    sep = '.';

                if (i + 2 <= hexValue.Length)
                {
                    string hexPair = hexValue.Substring(i, 2);

                    int numVal;
                    // Both branches convert the pair as base 16; a pair that cannot be converted
                    // adds 0 in place of that octet.
                    if (int.TryParse(hexPair, out numVal))
                    {
                        sb.Append(Convert.ToInt32(hexPair, 16));
                    }
                    else
                    {
                        try
                        {
                            sb.Append(Convert.ToInt32(hexPair, 16));
                        }
                        catch
                        {
                            // Default if we can't convert the value                            
                            sb.Append(0);
                        }
                    }
                }
                else
                    sb.Append(0);
            }
            return new ValteMex.NPM.Common.Models.CustomPollerStatistic(readTime, sb.ToString());
        }
    }

    internal class IPv6AddressCustomPollerParser : CustomPollerParserImpl
    {
        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            StringBuilder sb = new StringBuilder(40);
            string hexValue = currentValue.HexValue.ToString();
            // Short values are left-padded to 32 hex digits (16 bytes). Only the first 32 digits
            // are read, so longer input is cut off.
            if (hexValue.Length < 32)
            {
                //SNMP occasionally returns the leading part of the IP as 0, we need to fill it to the correct length
                hexValue = hexValue.PadLeft(32, '0');
            }

            // This produces eight groups of four digits with colons between them, for example
            // "fe80:0000:0000:0000:0000:0000:0000:0001".
            for (int i = 0; i < 32; i += 4)
            {
                sb.Append(hexValue.Substring(i, 4));
                if (i < 28)
                {
                    sb.Append(':');
                }
            }
            return new ValteMex.NPM.Common.Models.CustomPollerStatistic(readTime, sb.ToString());
        }
    }

    internal class IPv6CompressedAddressCustomPollerParser : IPv6AddressCustomPollerParser
    {
        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            ValteMex.NPM.Common.Models.CustomPollerStatistic fullForm = base.ParseValue(customPollerId, currentValue, readTime, lastValue);

            // IPAddress parses the full form and its ToString returns the standard compressed
            // text, so the example above becomes "fe80::1".
            IPAddress ip = IPAddress.Parse(fullForm.Status);

            return new ValteMex.NPM.Common.Models.CustomPollerStatistic(readTime, ip.ToString());
        }
    }
    
    internal class CounterCustomPollerParser : CustomPollerParserImpl, ICounterCustomPollerParser
    {
        private ICustomPollerDAL customPollerDAL;

        [Dependency]
        public ICustomPollerDAL CustomPollerDAL
        {
	        get { return customPollerDAL; }
	        set { customPollerDAL = value; }
        }

        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            // Get the current value as a single
            // We use system.convert because 
            // it can handle various formats (signed/unsigned longs)
            float current = Convert.ToSingle(currentValue.Value);

            // The poller's TimeUnitID sets the unit of the rate, so a database lookup happens on
            // every reading.
            CustomPoller customPoller = this.CustomPollerDAL.GetCustomPoller(customPollerId);

            // Avg / Second
            // ((Current - Previous) / delta time in seconds)
            if (lastValue != null)
            {
                // We don't want to allow a counter pair to produce negative values
                if (current >= lastValue.Total && lastValue.Total != null)
                {
                    // reset the change value
                    // so we know what the actual additional value is
                    float change = current - (float)lastValue.Total;
                    // Time elapsed since the previous reading
                    
                    TimeSpan delta = readTime.Subtract(lastValue.DateTime);
                    
                    // Perform the calculation to avg: (cur-prev/second)                
                    double avg = Convert.ToDouble(change * TimeUnit.GetSeconds(customPoller.TimeUnitID));
                
                    // When both readings share a timestamp, the division is skipped, so the value
                    // stays change × seconds per unit.
                    if (delta.TotalSeconds != 0)
                    {
                        avg = avg / delta.TotalSeconds;
                    }

                    return new CustomPollerStatistic(readTime, Convert.ToSingle(avg), current, change, change.ToString());
                }
                // With no usable previous total, the rate is reported as 0 along with the current
                // raw value, so the next reading has a baseline.
                return new CustomPollerStatistic(readTime, 0f, current);
            }
            return new CustomPollerStatistic(readTime, 0f, current);
        }
    }

    internal class GaugeCustomPollerParser : CustomPollerParserImpl, IGaugeCustomPollerParser
    {
        private ICustomPollerDAL customPollerDAL;

        [Dependency]
        public ICustomPollerDAL CustomPollerDAL
        {
	        get { return customPollerDAL; }
	        set { customPollerDAL = value; }
        }

        public override CustomPollerStatistic ParseValue(Guid customPollerId, SnmpOID currentValue, DateTime readTime, CustomPollerStatistic lastValue)
        {
            var customPoller = this.CustomPollerDAL.GetCustomPoller(customPollerId);

            // The gauge value is divided by the seconds in the poller's time unit. For example,
            // 120 with GetSeconds returning 60 gives 2.
            float current = Convert.ToSingle(currentValue.Value) / Convert.ToSingle(TimeUnit.GetSeconds(customPoller.TimeUnitID));
            return new CustomPollerStatistic(readTime, current);
        }
    }
}
