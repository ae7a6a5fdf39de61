// Stand-in for the Bluetooth device that RenmenoBtRaw talks to: it listens on 127.0.0.1 at the port
// in RENMENO_BT_PORT (where the InTheHand.Net.Bluetooth stand-in connects) and sends back every byte
// it receives, so each frame sent comes back as a received frame.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RenmenoBtRaw.DeviceStandIn
{
    public static class Program
    {
        public static void Main()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("RENMENO_BT_PORT"));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Device stand-in echoing on 127.0.0.1:{0}", port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Echo(client)) { IsBackground = true }.Start();
            }
        }

        private static void Echo(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var buffer = new byte[4096];
                int length;
                try
                {
                    while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, length);
                    }
                }
                catch (IOException)
                {
                    // The other end went away.
                }
            }
        }
    }
}
