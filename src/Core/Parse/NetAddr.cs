/*
 * Decides whether an IPv4 or IPv6 address is publicly routable, rejecting loopback, private,
 * link-local, shared, multicast and reserved ranges.
 */
using System.Net;
using System.Net.Sockets;

namespace PCSolver.Core.Parse
{
    /// <summary>사람이 가질 만한 외부 주소를 가려낸다(순수 함수).</summary>
    public static class NetAddr
    {
        // 루프백·IPv4 지정(0.x.y.z)·사설(10.x, 172.16~31.x, 192.168.x)·링크로컬(169.254.x)은 외부 주소가 아니다.
        public static bool IsExternal(IPAddress a)
        {
            if (a == null) return false;
            if (a.AddressFamily == AddressFamily.InterNetworkV6 && a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (IPAddress.IsLoopback(a)) return false;
            var x = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                if (x[0] == 0 || x[0] == 10 || x[0] == 127) return false;
                if (x[0] == 172 && x[1] >= 16 && x[1] <= 31) return false;
                if (x[0] == 192 && x[1] == 168) return false;
                if (x[0] == 169 && x[1] == 254) return false;
                if (x[0] == 100 && x[1] >= 64 && x[1] <= 127) return false; // CGNAT(100.64.0.0/10)
                if (x[0] >= 224) return false; // 멀티캐스트(224/4)·예약대(240/4)·255.255.255.255
                return true;
            }
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (a.Equals(IPAddress.IPv6Any) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast) return false;
                // A first byte of 0xFC or 0xFD matches; for fd12::, 0xFD & 0xFE = 0xFC.
                if ((x[0] & 0xFE) == 0xFC) return false; // ULA fc00::/7
                return true;
            }
            // Families other than IPv4 and IPv6 are never external.
            return false;
        }
    }
}
