// Stand-in for the InTheHand.Net.Bluetooth package, used where the real one cannot carry the link
// (under Mono on Linux, which has neither ws2_32.dll nor a Bluetooth radio). It holds only the
// members that RenmenoBtRaw calls and carries the link over TCP to 127.0.0.1 on the port in the
// environment variable RENMENO_BT_PORT, where a device (or stubs/BtDeviceStandIn) listens. The
// local radio's address is made of the local TCP end's address and port.
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly byte[] _address;

        public BluetoothAddress(byte[] address)
        {
            _address = (byte[])address.Clone();
        }

        public byte[] ToByteArray()
        {
            return (byte[])_address.Clone();
        }
    }

    public sealed class BluetoothEndPoint : EndPoint
    {
        private readonly Guid _service;

        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            _service = service;
        }

        public BluetoothAddress Address { get; private set; }

        public override SocketAddress Serialize()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("RENMENO_BT_PORT"));
            return new IPEndPoint(IPAddress.Loopback, port).Serialize();
        }

        /// <summary>
        /// Mono makes a connected socket's LocalEndPoint with this: the local radio's end point.
        /// </summary>
        public override EndPoint Create(SocketAddress socketAddress)
        {
            var local = (IPEndPoint)new IPEndPoint(IPAddress.Any, 0).Create(socketAddress);
            var address = new byte[6];
            local.Address.GetAddressBytes().CopyTo(address, 0);
            BitConverter.GetBytes((ushort)local.Port).CopyTo(address, 4);
            return new BluetoothEndPoint(new BluetoothAddress(address), _service);
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        public Socket Client { get; private set; }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Client.Connect(remoteEP);
        }

        public NetworkStream GetStream()
        {
            return new NetworkStream(Client, true);
        }
    }
}
