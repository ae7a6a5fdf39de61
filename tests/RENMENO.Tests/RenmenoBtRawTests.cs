/*
 * Tests of the RenmenoBtRaw library. They cover frame parsing and checksums in CRenmenoPacket, the
 * data-table description, saving and loading of the address tables, trace logging of failures,
 * running calls on a control's owner thread, and the Bluetooth link itself. The link tests run
 * over TCP: the port goes in RENMENO_BT_PORT, where the replacement Bluetooth client connects.
 * Either the echoing device program or a listener inside the test answers there. Frame and Block
 * build wire bytes from a payload and are shared by the packet tests and the link tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RenmenoBtRaw;
using RenmenoBtRaw.Packets;
using Xunit;

namespace RENMENO.Tests
{
    public class RenmenoPacketTests
    {
        /// <summary>
        /// A frame from the local radio to the sensor with the given payload.
        /// </summary>
        internal static byte[] Frame(params byte[] abPayLoad)
        {
            // Flag byte, a zero length, a zero byte and a zero header check; the length and the
            // check are filled in after the payload is added.
            var frame = new List<byte> { 0x7E, 0, 0x00, 0 };
            // Six source address bytes, six destination address bytes and two command bytes, so
            // the payload starts at offset 18.
            frame.AddRange(new byte[] { 0xB9, 0x36, 0x09, 0x0E, 0x19, 0x00, 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00, 0x01, 0x00 });
            frame.AddRange(abPayLoad);
            // The length is the whole frame's size cast to a byte, so a frame over 255 bytes
            // wraps; a frame around a nine-character Block is 18 + 13 = 31 bytes.
            frame[1] = (byte)frame.Count;
            // The header check is 0x7E XOR the length: for 31 bytes that is 0x7E ^ 0x1F = 0x61.
            frame[3] = (byte)(0x7E ^ frame[1]);
            return frame.ToArray();
        }

        internal static byte[] Block(string strPayLoad, byte bChecksumLow, byte bChecksumHigh)
        {
            // No escaping is done, so the text and the checksum must avoid 0x7D and 0x7E for the
            // block to parse as written.
            return new byte[] { 0x7E }.Concat(Encoding.ASCII.GetBytes(strPayLoad)).Concat(new byte[] { bChecksumLow, bChecksumHigh, 0x7E }).ToArray();
        }

        [Fact]
        public void InnerBlockChecksumIsChecked()
        {
            // 0x906E is the FCS-16 check value of "123456789".
            var frame = Frame(Block("123456789", 0x6E, 0x90));
            // The stored checksum is read little-endian from the last two unescaped bytes, 0x6E
            // then 0x90, and matches the computed one.
            var packet = new CRenmenoPacket(frame, true);
            Assert.Equal(0, packet.triCheckdigitFailed);
            Assert.Equal(Encoding.ASCII.GetBytes("123456789"), packet.abPayLoad);
            Assert.Equal(frame, packet.ToByteArray());
            // With bCheck false the checksum is still computed but not compared, so the flag stays
            // -1.
            Assert.Equal(-1, new CRenmenoPacket(frame, false).triCheckdigitFailed);

            // One changed character keeps the stored 0x906E but changes the computed value, which
            // sets the flag to 1.
            var changed = new CRenmenoPacket(Frame(Block("123456788", 0x6E, 0x90)), true);
            Assert.Equal(1, changed.triCheckdigitFailed);
            Assert.Equal(0x906E, changed.ui2Checksum);
            Assert.NotEqual(0x906Eu, changed.uiCalcCheckDigit);
        }

        [Fact]
        public void EscapedBytesAreUnescapedBeforeTheChecksum()
        {
            // Payload 7E 7D 11 with its FCS-16 0x17BB, both flag bytes escaped.
            var packet = new CRenmenoPacket(Frame(0x7E, 0x7D, 0x5E, 0x7D, 0x5D, 0x11, 0xBB, 0x17, 0x7E), true);
            Assert.Equal(new byte[] { 0x7E, 0x7D, 0x11 }, packet.abPayLoad);
            Assert.Equal(0, packet.triCheckdigitFailed);
        }

        [Fact]
        public void FrameWithoutInnerBlockHasNoChecksum()
        {
            // A payload that isn't framed by 0x7E at both ends stays raw, with no checksum taken.
            var packet = new CRenmenoPacket(Frame(0x01, 0x02, 0x03), true);
            Assert.Equal(-1, packet.triCheckdigitFailed);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, packet.abPayLoad);
        }

        [Fact]
        public void DataTablePacketSetsTheGapAndListsEachRecord()
        {
            // Forty zero bytes come ahead of the table, which starts at payload offset 40.
            var table = new List<byte>(new byte[40]);
            foreach (var record in new[] { new[] { 0x00263F00, 1700000000, -5 }, new[] { 0x00411E00, 1700000300, 1234 } })
            {
                foreach (var field in record) { table.AddRange(BitConverter.GetBytes(field)); }
                // Each record is three 4-byte little-endian fields and 28 zero bytes, 40 bytes in
                // all, the size that the gap is expected to take.
                table.AddRange(new byte[28]);
            }
            // The 120-byte table and a zero checksum go into one block; whether that checksum
            // matches is not asserted here.
            var packet = new CRenmenoPacket(Frame(new byte[] { 0x7E }.Concat(table).Concat(new byte[] { 0, 0, 0x7E }).ToArray()), true);

            var description = new CRenmenoPacket_61XXXX01(packet).ToString();

            // With a gap of 40 over 120 payload bytes, records start at 40 and 80; a record at 120
            // would run past the end, so two lines are expected.
            Assert.Equal(40, packet.gap);
            Assert.Equal("00263F00 2023-11-14 22:13:20 -5" + Environment.NewLine +
                         "00411E00 2023-11-14 22:18:20 1234" + Environment.NewLine, description);
        }
    }

    public class AddressTableTests
    {
        private const string SerialAddressDat = @"c:\temp\RenmenoNavigator-SerailNoToSerialAddress.dat";

        [Fact]
        public void TablesRoundTripThroughTheirFiles()
        {
            // Init fills both tables; Save writes each one as a .dat file and as C# source lines,
            // which the asserts below search.
            CRenmenoPacketAddressing.InitSerailNoToSerialAddress();
            CRenmenoPacketAddressing.InitSerailNoToBtAddressTable();
            CRenmenoPacketAddressing.SaveSerailNoToSerialAddress();
            CRenmenoPacketAddressing.SaveSerailNoToBtAddressTable();
            var serialAddresses = CRenmenoPacketAddressing.dctSerialNo_SerialAddr;
            var btAddresses = CRenmenoPacketAddressing.dctSerialNo_BtAddress;
            // The table maps serial number 0 to serial address 0.
            Assert.Equal(0UL, serialAddresses[0]);

            // Fresh empty dictionaries make sure the comparison below sees only what Load read
            // back from the files.
            CRenmenoPacketAddressing.dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
            CRenmenoPacketAddressing.dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();
            CRenmenoPacketAddressing.LoadSerailNoToSerialAddress();
            CRenmenoPacketAddressing.LoadSerailNoToBtAddressTable();

            Assert.Equal(serialAddresses, CRenmenoPacketAddressing.dctSerialNo_SerialAddr);
            Assert.Equal(btAddresses, CRenmenoPacketAddressing.dctSerialNo_BtAddress);
            Assert.Contains("dctSerialNo_SerialAddr.Add(18025,1181286536);",
                            File.ReadAllLines(@"c:\temp\RenmenoNavigator-SerailNoToSerialAddress.cs"));
            Assert.Contains("dctSerialDest_1To.Add(18025,new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 });",
                            File.ReadAllLines(@"c:\temp\RenmenoNavigator-SerailNoToBtAddressTable.cs"));
        }

        [Fact]
        public void LoadRefusesAnotherTypeAndKeepsTheTable()
        {
            CRenmenoPacketAddressing.InitSerailNoToSerialAddress();
            var table = CRenmenoPacketAddressing.dctSerialNo_SerialAddr;
            using (var file = File.Create(SerialAddressDat))
            {
                // The file holds a serialized object of another type where the table is expected.
                new BinaryFormatter().Serialize(file, new List<string> { "not a table" });
            }

            Assert.Throws<SerializationException>(() => CRenmenoPacketAddressing.LoadSerailNoToSerialAddress());
            // The failed load leaves the same dictionary object in place, not an empty or partly
            // filled one.
            Assert.Same(table, CRenmenoPacketAddressing.dctSerialNo_SerialAddr);
            // The file is deleted so that no later load meets it.
            File.Delete(SerialAddressDat);
        }
    }

    public class TraceAndControlTests
    {
        private sealed class CapturingListener : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();
            public override void Write(string message) { Text.Append(message); }
            public override void WriteLine(string message) { Text.AppendLine(message); }
        }

        [Fact]
        public void StreamNameIsFilledAndAFailureIsLoggedThroughTrace()
        {
            // strStreamName fills the stream's name pattern with the arguments, so 7 gives the
            // name asserted.
            Assert.Equal("ExceptionInstance.7", CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, new object[] { 7 }));

            var listener = new CapturingListener();
            Trace.Listeners.Add(listener);
            try
            {
                // Without an argument the name can't be formatted; the call returns null and the
                // FormatException is written through Trace, where the listener captures it.
                Assert.Null(CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, new object[0]));
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listener is removed in finally.
                Trace.Listeners.Remove(listener);
            }
            // The category number counts the exceptions logged so far in the process, so any
            // number is accepted.
            Assert.Matches(@"(?m)^ExceptionInstance\.\d+: System\.FormatException", listener.Text.ToString());
        }

        [Fact]
        public void InvokeFromAWorkerRunsOnTheOwnerThread()
        {
            Form form = null;
            int ownerThread = 0;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                form = new Form();
                // Reading Handle creates the window on this thread, which makes it the owner
                // thread before any call is sent to it.
                var handle = form.Handle;
                ownerThread = Thread.CurrentThread.ManagedThreadId;
                ready.Set();
                // The message loop runs the calls sent to this thread; Application.ExitThread,
                // invoked last, ends it so that Join can return.
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(30000));

            int invokedOn = 0, invokedOnOwner = 0;
            // Both helpers are called from the test thread; the recorded thread ids show where
            // each delegate ran.
            CControlExtensions.Invoke(form, () => invokedOn = Thread.CurrentThread.ManagedThreadId);
            form.InvokeOnOwnerThread(f => invokedOnOwner = Thread.CurrentThread.ManagedThreadId);
            CControlExtensions.Invoke(form, Application.ExitThread);
            Assert.True(ui.Join(30000));

            // This guards the check: if the delegates had run inline on the test thread, the ids
            // would differ from ownerThread.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ownerThread);
            Assert.Equal(ownerThread, invokedOn);
            Assert.Equal(ownerThread, invokedOnOwner);
        }
    }

    public class BluetoothLinkTests
    {
        [Fact]
        public void FramesGoToTheDeviceAndComeBackAcrossAReconnect()
        {
            // Binding to port 0 makes the system pick a free port; the listener is stopped at once
            // so the device program can bind the same port from RENMENO_BT_PORT.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            Environment.SetEnvironmentVariable("RENMENO_BT_PORT", ((IPEndPoint)freePort.LocalEndpoint).Port.ToString());
            freePort.Stop();
            // The device program's Main loops forever, so it runs on a background thread that
            // doesn't keep the test process alive.
            new Thread(() => RenmenoBtRaw.DeviceStandIn.Program.Main()) { IsBackground = true }.Start();

            var received = new BlockingCollection<CRenmenoPacket>();
            var statusMessages = new List<string>();
            var link = new CBluetoothDesktop();
            link.ReceivedRenmenoPacket += (sender, packet) => received.Add(packet);
            link.evtStatusMessage += (sender, message) => statusMessages.Add(message);
            var frame = RenmenoPacketTests.Frame(RenmenoPacketTests.Block("123456789", 0x6E, 0x90));
            CRenmenoPacket echo;

            link.Connect(CBluetoothDesktop.baSENSOR);
            // Send is given a packet here and raw bytes further down; both paths are expected to
            // echo the same frame.
            link.Send(new CRenmenoPacket(frame, true));
            Assert.True(received.TryTake(out echo, 5000));
            Assert.Equal(frame, echo.ToByteArray());
            Assert.Equal(0, echo.triCheckdigitFailed);
            // After one echo, each direction counts one packet of 31 bytes.
            Assert.Equal(new ulong[] { 1, (ulong)frame.Length, 1, (ulong)frame.Length },
                         new[] { link.iNoOfPacketsSent, link.iNoOfBytesSent, link.iNoOfPacketsRecv, link.iNoOfBytesRecv });

            link.Disconnect();
            // Another instance, connected and disconnected, is finalized once link is connected again.
            var other = new Thread(() => { var gone = new CBluetoothDesktop(); gone.Connect(CBluetoothDesktop.baSENSOR); gone.Disconnect(); });
            other.Start();
            other.Join();
            Thread.Sleep(200);
            link.Connect(CBluetoothDesktop.baSENSOR);
            // Forcing a collection and waiting for finalizers runs the other instance's finalizer
            // while link is connected; the sends below show that link still receives.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            link.Send(frame);
            Assert.True(received.TryTake(out echo, 5000));
            Assert.Equal(frame, echo.ToByteArray());
            link.Send(frame);
            Assert.True(received.TryTake(out echo, 5000));
            link.Disconnect();
            Thread.Sleep(200);
            // A status message from a failed receive pump would show that the finalizer or the
            // reconnect broke the link.
            Assert.DoesNotContain(statusMessages, message => message.StartsWith("Failed to received messages"));
        }

        /// <summary>
        /// The example program against a device that answers its two frames with a stray byte, the
        /// first frame with its two length bytes split across reads, and a frame cut off by the end
        /// of the link.
        /// </summary>
        [Fact]
        public void StrayBytesAreSkippedASplitLengthIsJoinedAndAFrameCutOffEndsThePumpQuietly()
        {
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            var frame = RenmenoPacketTests.Frame(RenmenoPacketTests.Block("123456789", 0x6E, 0x90));
            // Two hex digits per byte, and the string is passed twice, so the example sends the
            // frame two times.
            var hex = BitConverter.ToString(frame).Replace("-", "");
            var start = new ProcessStartInfo("mono", String.Format("\"{0}\" {1} {1}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BtRawExample.exe"), hex)) { UseShellExecute = false, RedirectStandardOutput = true };
            // The child process gets this test's own listener as its device.
            start.EnvironmentVariables["RENMENO_BT_PORT"] = ((IPEndPoint)device.LocalEndpoint).Port.ToString();
            var example = Process.Start(start);

            var accepted = device.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(30000));
            using (var client = accepted.Result)
            {
                var stream = client.GetStream();
                // Both frames, 62 bytes, are read before anything is answered, so the example has
                // finished sending.
                Assert.Equal(2 * frame.Length, new BinaryReader(stream).ReadBytes(2 * frame.Length).Length);
                // NoDelay makes the three-byte write go out at once instead of being held back to
                // join the next write.
                client.NoDelay = true;
                // A stray 0x00 comes first, then only the flag and length byte of the frame; the
                // pause makes the rest arrive in a later read.
                stream.Write(new byte[] { 0x00, frame[0], frame[1] }, 0, 3);
                Thread.Sleep(300);
                stream.Write(frame, 2, frame.Length - 2);
                // Ten bytes of a second frame, then closing the client cuts that frame off
                // partway.
                stream.Write(frame, 0, 10);
            }
            device.Stop();

            // The example waits at most 5 seconds per frame; after the one whole packet its second
            // wait runs out, and it disconnects and exits.
            Assert.True(example.WaitForExit(30000));
            var output = example.StandardOutput.ReadToEnd();
            Assert.Equal(0, example.ExitCode);
            // Only one packet may be reported: neither the stray byte nor the cut-off frame may
            // produce one.
            Assert.Equal(new[] { "Received 31 bytes, checksum right" }, output.Split('\n').Where(line => line.StartsWith("Received")));
            // The cut-off frame ends the receive pump with this status message, and the process
            // still exits with 0.
            Assert.Contains("Status: Failed to received messages (pump).", output);
        }

        [Fact]
        public void AnInstanceThatNeverConnectedIsFinalizedQuietly()
        {
            var statusMessages = new ConcurrentQueue<string>();
            // Made on a thread of its own, so that no stack still refers to it when it is collected.
            var maker = new Thread(() => new CBluetoothDesktop().evtStatusMessage += (sender, message) => statusMessages.Enqueue(message));
            maker.Start();
            maker.Join();
            // Collecting here runs the finalizer of the instance that never connected, which must
            // not raise any status message.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Empty(statusMessages);
        }
    }
}
