using System;
using System.Net;
using System.Net.Sockets;

namespace RENMENO.Multicasting.IGMP
{
    /// <summary>
    /// Builds IGMP messages and sends them on a raw socket (RFC 1112, RFC 2236).
    /// </summary>
    public static class IgmpManager
    {
        private const byte MembershipQuery = 0x11;
        private const byte LeaveGroup = 0x17;

        private static readonly IPAddress AllSystemsGroup = IPAddress.Parse("224.0.0.1");
        private static readonly IPAddress AllRoutersGroup = IPAddress.Parse("224.0.0.2");

        /// <summary>
        /// Sends an IGMPv1 general query to all systems; IGMPv1 has no group-specific query.
        /// </summary>
        public static void SendV1Query(IPAddress source, IPAddress group)
        {
            Send(source, AllSystemsGroup, MembershipQuery, 0, IPAddress.Any);
        }

        /// <summary>
        /// Sends an IGMPv2 group-specific query to the group.
        /// </summary>
        public static void SendV2Query(IPAddress source, byte maxResponseTime, IPAddress group)
        {
            Send(source, group, MembershipQuery, maxResponseTime, group);
        }

        /// <summary>
        /// Sends an IGMPv2 Leave Group to all routers; its max response time is zero (RFC 2236, 2.2).
        /// </summary>
        public static void SendV2Leave(IPAddress source, byte maxResponseTime, IPAddress group)
        {
            Send(source, AllRoutersGroup, LeaveGroup, 0, group);
        }

        private static void Send(IPAddress source, IPAddress destination, byte type, byte maxResponseTime, IPAddress group)
        {
            var message = new byte[8];
            message[0] = type;
            message[1] = maxResponseTime;
            Array.Copy(group.GetAddressBytes(), 0, message, 4, 4);
            ushort checksum = Checksum(message);
            message[2] = (byte)(checksum >> 8);
            message[3] = (byte)checksum;

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Igmp))
            {
                socket.Bind(new IPEndPoint(source, 0));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, source.GetAddressBytes());
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                // IP Router Alert option (RFC 2113), as RFC 2236 asks of every IGMPv2 message.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IPOptions, new byte[] { 0x94, 0x04, 0x00, 0x00 });
                socket.SendTo(message, new IPEndPoint(destination, 0));
            }
        }

        /// <summary>
        /// The Internet checksum of RFC 1071: the one's complement of the one's complement sum of
        /// the 16-bit words.
        /// </summary>
        private static ushort Checksum(byte[] data)
        {
            int sum = 0;
            for (int i = 0; i < data.Length; i += 2)
            {
                sum += (data[i] << 8) | data[i + 1];
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (ushort)~sum;
        }
    }
}
