// Stand-in for Windows.Networking.HostName (WinRT, not served here): tells an IPv4 or IPv6 address
// from a domain name and refuses anything else.
using System;
using System.Net;
using System.Net.Sockets;

namespace Windows.Networking
{
    public enum HostNameType
    {
        DomainName = 0,
        Ipv4 = 1,
        Ipv6 = 2,
        Bluetooth = 3
    }

    public sealed class HostName
    {
        /// <summary>
        /// Never gives the Bluetooth type in this stub, which the WinRT HostName reports for a
        /// Bluetooth address.
        /// </summary>
        public HostName(string a_hostName)
        {
            IPAddress l_address;
            if (IPAddress.TryParse(a_hostName, out l_address) && l_address.AddressFamily == AddressFamily.InterNetworkV6)
                Type = HostNameType.Ipv6;
            else if (IPAddress.TryParse(a_hostName, out l_address) && a_hostName.Split('.').Length == 4)
                Type = HostNameType.Ipv4;
            else if (Uri.CheckHostName(a_hostName) == UriHostNameType.Dns)
                Type = HostNameType.DomainName;
            else
                throw new ArgumentException("The parameter is incorrect.", "a_hostName");
            RawName = a_hostName;
        }

        public string RawName { get; private set; }

        public HostNameType Type { get; private set; }
    }
}
