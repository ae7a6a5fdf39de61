/*
 * Integration tests that run the built querier service under mono-service and watch the IGMP it
 * sends on the loopback interface. One class fixture starts the service for all tests in the
 * class, learns its Remoting port from the four-byte file the service writes, and joins the
 * destination groups on a raw IGMP socket. Tests call SendingIgmpQueries through the proxy.
 * Receive then picks captured IP datagrams by source, destination, length and type. Stop and Start
 * may be called between tests, and each Start points Querier at the newly published port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using RENMENO.Multicasting.IGMP.QuerierController;
using Xunit;

namespace RENMENO.Tests
{
    /// <summary>
    /// The built service, started by mono-service as a user starts it, and a raw IGMP socket on the
    /// loopback interface that sees what it sends. Every query goes out from nic "lo" alone.
    /// </summary>
    public sealed class QuerierServiceFixture : IDisposable
    {
        public IMulticastQuerier Querier;
        /// <summary>
        /// A raw IPv4 socket receives whole datagrams with the IP header in front, which is why
        /// Receive reads the addresses at fixed offsets.
        /// </summary>
        private readonly Socket _listener = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Igmp);
        private string _lockFile;

        public QuerierServiceFixture()
        {
            ChannelServices.RegisterChannel(new TcpChannel(), false);
            foreach (var group in new[] { "239.1.2.3", "224.0.0.1", "224.0.0.2" })
            {
                // Joining the test group, the all-systems group and the all-routers group on
                // loopback lets this socket see the group-specific query, the general query and
                // the Leave Group sent to them.
                _listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(IPAddress.Parse(group), IPAddress.Loopback));
            }
            Start();
        }

        public void Start()
        {
            var conf = Path.Combine(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), @"RENMENO\SunnyExplorer\"), "spw.conf");
            // The old file is deleted first so that the wait below sees only the port that this
            // service instance writes.
            File.Delete(conf);
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            _lockFile = Path.Combine(dir, "service.lock");
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENMENO.Multicasting.IGMP.QuerierService.exe");
            var start = new ProcessStartInfo("mono-service", String.Format("-l:{0} \"{1}\"", _lockFile, exe)) { UseShellExecute = false };
            // The service's event log is kept in the new temporary directory, beside the lock
            // file.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir;
            Process.Start(start).WaitForExit();

            // Polls up to 300 times at 100 ms, about 30 seconds, until the file exists with all 4
            // bytes; a partly written file would give a wrong port.
            for (int i = 0; i < 300 && !(File.Exists(conf) && new FileInfo(conf).Length == 4); i++) { Thread.Sleep(100); }
            // If the file never appeared, this throws, and the fixture and every test in the class
            // fail.
            int port = BitConverter.ToInt32(File.ReadAllBytes(conf), 0);
            Querier = (IMulticastQuerier)Activator.GetObject(typeof(IMulticastQuerier),
                String.Format("tcp://localhost:{0}/RENMENO_MulticastQuerierController.rem", port));
        }

        /// <summary>
        /// Stops the service as a user does; true once mono-service has removed its lock file.
        /// </summary>
        public bool Stop()
        {
            // The lock file holds the service's process id, and kill sends the default terminate
            // signal to it.
            Process.Start("kill", File.ReadAllText(_lockFile).Trim()).WaitForExit();
            // Waits up to 100 times 100 ms, about 10 seconds, for mono-service to remove the lock
            // file.
            for (int i = 0; i < 100 && File.Exists(_lockFile); i++) { Thread.Sleep(100); }
            return !File.Exists(_lockFile);
        }

        /// <summary>
        /// The IGMP message of the given type that 127.0.0.1 sends to destination, or null.
        /// </summary>
        public byte[] Receive(byte type, string destination, int seconds)
        {
            var buffer = new byte[128];
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // A timeout of zero would mean waiting forever, so the remaining time is kept at
                // one millisecond or more.
                _listener.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                int length;
                // A receive timeout surfaces as a SocketException and ends the search with null.
                try { length = _listener.Receive(buffer); }
                catch (SocketException) { break; }
                // The low nibble of the first byte is the header length in 32-bit words: 0x45
                // gives 20 bytes, and 0x46, with a 4-byte option such as Router Alert, gives 24.
                int header = (buffer[0] & 0x0F) * 4;
                // Source sits at bytes 12 to 15 and destination at 16 to 19 of the IP header; any
                // datagram that doesn't match is skipped, and the loop reads on until the
                // deadline.
                if (new IPAddress(new[] { buffer[12], buffer[13], buffer[14], buffer[15] }).Equals(IPAddress.Loopback)
                    && new IPAddress(new[] { buffer[16], buffer[17], buffer[18], buffer[19] }).Equals(IPAddress.Parse(destination))
                    && length - header == 8 && buffer[header] == type)
                {
                    var message = new byte[8];
                    Array.Copy(buffer, header, message, 0, 8);
                    return message;
                }
            }
            return null;
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }
    }

    public class QuerierServiceTests : IClassFixture<QuerierServiceFixture>
    {
        private readonly QuerierServiceFixture _service;

        public QuerierServiceTests(QuerierServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The message's type, max response time and group field, and a valid Internet checksum.
        /// </summary>
        private static void AssertIgmp(byte[] message, byte type, byte maxResponseTime, params byte[] group)
        {
            Assert.NotNull(message);
            // Type and max response time are bytes 0 and 1 and the group is bytes 4 to 7; checksum
            // bytes 2 and 3 are left out of this comparison.
            Assert.Equal(new[] { type, maxResponseTime }.Concat(group), new[] { message[0], message[1] }.Concat(message.Skip(4)));
            int sum = 0;
            for (int i = 0; i < message.Length; i += 2) { sum += (message[i] << 8) | message[i + 1]; }
            while ((sum >> 16) != 0) { sum = (sum & 0xFFFF) + (sum >> 16); }
            // Summing every 16-bit word, the checksum included, and folding the carries gives
            // 0xFFFF only when the checksum is valid.
            Assert.Equal(0xFFFF, sum);
        }

        [Fact]
        public void ServiceStopsAndStartsAgain()
        {
            Assert.True(_service.Stop());
            _service.Start();
            // A query answered right after Start shows that the restarted service serves calls on
            // its new port.
            _service.Querier.SendingIgmpQueries(1, 0, 1, "lo", "239.1.2.3", 100);
            Assert.NotNull(_service.Receive(0x11, "224.0.0.1", 5));
        }

        [Fact]
        public void V2QueryGoesToTheGroupAndLeaveGroupFollowsAfterTheTimespan()
        {
            _service.Querier.SendingIgmpQueries(2, 0, 1, "lo", "239.1.2.3", 100);

            AssertIgmp(_service.Receive(0x11, "239.1.2.3", 5), 0x11, 100, 239, 1, 2, 3);
            // The longer wait leaves room for the gap between query and Leave Group, which goes to
            // all routers with a zero max response time and the same group.
            AssertIgmp(_service.Receive(0x17, "224.0.0.2", 20), 0x17, 0, 239, 1, 2, 3);
        }

        [Fact]
        public void V1QueryIsAGeneralQueryToAllSystems()
        {
            _service.Querier.SendingIgmpQueries(1, 0, 1, "lo", "239.1.2.3", 100);

            // IGMPv1 gives a general query, with a zero max response time and an all-zero group
            // field, whatever group was asked for.
            AssertIgmp(_service.Receive(0x11, "224.0.0.1", 5), 0x11, 0, 0, 0, 0, 0);
        }

        [Fact]
        public void BadGroupOrUnknownNicComesBackToTheClientAndLeavesTheRunningQuery()
        {
            // This query is running before the failing calls, and the last assertion shows that it
            // still sends afterwards.
            _service.Querier.SendingIgmpQueries(2, 0, 1, "lo", "239.1.2.3", 100);
            Assert.NotNull(_service.Receive(0x11, "239.1.2.3", 5));

            // Errors thrown in the service come back across Remoting as InvalidOperationException
            // with these exact messages.
            var badGroup = Assert.Throws<InvalidOperationException>(
                () => _service.Querier.SendingIgmpQueries(2, 0, 1, "lo", "239.1.2.x", 100));
            Assert.Equal("Could not parse the multicast group.", badGroup.Message);

            var unknownNic = Assert.Throws<InvalidOperationException>(
                () => _service.Querier.SendingIgmpQueries(2, 0, 1, "no-such-nic", "239.1.2.4", 100));
            Assert.Equal("Not found the network interface.", unknownNic.Message);

            // An address that is not one of the host's is not a nic either.
            var otherAddress = Assert.Throws<InvalidOperationException>(
                () => _service.Querier.SendingIgmpQueries(1, 0, 1, "127.0.0.2", "239.1.2.4", 100));
            Assert.Equal("Not found the network interface.", otherAddress.Message);

            AssertIgmp(_service.Receive(0x11, "239.1.2.3", 5), 0x11, 100, 239, 1, 2, 3);
        }
    }
}
