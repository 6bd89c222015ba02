// Stand-in for NetTools.IPAddressRange (package IPAddressRange not served here): a range of IP addresses given as
// a single address ("10.0.0.1"), CIDR ("10.0.0.0/8") or begin-end ("10.0.0.1-10.0.0.9").
using System;
using System.Linq;
using System.Net;
using System.Numerics;

namespace NetTools
{
    /// <summary>
    /// Begin after End is not refused here, unlike NetTools, which throws ArgumentException.
    /// </summary>
    public class IPAddressRange
    {
        public IPAddressRange(IPAddress begin, IPAddress end)
        {
            if (begin.AddressFamily != end.AddressFamily)
                throw new ArgumentException("Begin and end must be of the same address family.");
            Begin = begin;
            End = end;
        }

        public IPAddress Begin { get; set; }

        public IPAddress End { get; set; }

        private int? prefixLength;

        public bool Contains(IPAddress ipaddress)
        {
            if (ipaddress == null) return false;
            if (ipaddress.IsIPv4MappedToIPv6 && Begin.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ipaddress = ipaddress.MapToIPv4();
            if (ipaddress.AddressFamily != Begin.AddressFamily) return false;
            var value = ToNumber(ipaddress);
            return ToNumber(Begin) <= value && value <= ToNumber(End);
        }

        public static IPAddressRange Parse(string ipRangeString)
        {
            if (!TryParse(ipRangeString, out var range))
                throw new FormatException("Unknown IP range string: '" + ipRangeString + "'.");
            return range;
        }

        public static bool TryParse(string ipRangeString, out IPAddressRange ipRange)
        {
            ipRange = null;
            if (string.IsNullOrWhiteSpace(ipRangeString)) return false;
            var text = ipRangeString.Trim();

            int slash = text.IndexOf('/');
            if (slash >= 0)
            {
                if (!IPAddress.TryParse(text.Substring(0, slash), out var address) || !int.TryParse(text.Substring(slash + 1), out int bits))
                    return false;
                int width = address.GetAddressBytes().Length * 8;
                if (bits < 0 || bits > width) return false;
                var mask = ((BigInteger.One << width) - 1) ^ ((BigInteger.One << (width - bits)) - 1);
                var begin = ToNumber(address) & mask;
                var end = begin | (((BigInteger.One << width) - 1) ^ mask);
                ipRange = new IPAddressRange(ToAddress(begin, width), ToAddress(end, width)) { prefixLength = bits };
                return true;
            }

            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                if (!IPAddress.TryParse(text.Substring(0, dash).Trim(), out var begin) || !IPAddress.TryParse(text.Substring(dash + 1).Trim(), out var end))
                    return false;
                if (begin.AddressFamily != end.AddressFamily || ToNumber(begin) > ToNumber(end)) return false;
                ipRange = new IPAddressRange(begin, end);
                return true;
            }

            if (!IPAddress.TryParse(text, out var single)) return false;
            ipRange = new IPAddressRange(single, single);
            return true;
        }

        public override string ToString()
        {
            if (prefixLength.HasValue)
                return Begin + "/" + prefixLength.Value;
            if (Begin.Equals(End))
                return Begin.ToString();
            return Begin + "-" + End;
        }

        private static BigInteger ToNumber(IPAddress address)
            => new BigInteger(address.GetAddressBytes().Reverse().Concat(new byte[] { 0 }).ToArray());

        private static IPAddress ToAddress(BigInteger value, int width)
        {
            var bytes = value.ToByteArray().Take(width / 8).ToArray();
            Array.Resize(ref bytes, width / 8);
            return new IPAddress(bytes.Reverse().ToArray());
        }
    }
}
