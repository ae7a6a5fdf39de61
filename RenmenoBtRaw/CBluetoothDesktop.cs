/*
 * Opens a connection to one Bluetooth device's serial-port service, retrying every 2 s until it
 * succeeds, then starts a thread that reads framed packets from the stream and raises each one as
 * an event. abReadRenmenoPacket rebuilds a frame from a 0x7E start byte and a length byte. Send
 * writes whole frames at least 100 ms apart. Disconnect sets a shutdown flag and closes the
 * stream, which ends the pump's blocked read. The shutdown flag, the wake event, the last-send
 * time and the local address are static, so all instances share them.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Diagnostics;

using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace RenmenoBtRaw
//Used on Ctrl thread;
{
    public class CBluetoothDesktop
    {
        /// <summary>
        /// Static, so it is shared by every instance: one Disconnect stops the read pump of all of
        /// them. Connect clears it before it starts its read pump.
        /// </summary>
        public static bool bPumpShutdown = false;
        /// <summary>
        /// An AutoResetEvent releases a single waiter per Set, so with several pumps running only
        /// one wakes early and the rest see bPumpShutdown after their 100 ms wait times out; if no
        /// pump is waiting it stays signalled and the next WaitOne returns at once.
        /// </summary>
        public static AutoResetEvent evtShutdown = new AutoResetEvent(false);

        private BluetoothAddress objBluetoothAddress;
        BluetoothClient objBluetoothClient = null;
        BluetoothEndPoint objBluetoothEndPoint = null;
        /// <summary>
        /// Set only when Connect succeeds; Send, Flush and Disconnect throw while it is still null.
        /// </summary>
        private Stream objStream = null;
        public bool bConnected = false;

        public DateTime dtmConnected;
        public DateTime dtmDisconnected;
        /// <summary>
        /// Static, so the 100 ms spacing in Send applies across all instances; each constructor
        /// resets it to its creation time.
        /// </summary>
        public static DateTime dtLastSend;

        static byte[] abAddrSensor = new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 };
        static byte[] abAddrWB = new byte[] { 0xEB, 0x7A, 0x1E, 0x25, 0x80, 0x0 };
        static byte[] abAddrI153 = new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x0 };
        static byte[] abAddrI604 = new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x0 };
        static byte[] abAddrI282 = new byte[] { 0x55, 0xA7, 0x27, 0x25, 0x80, 0x0 };
        /// <summary>
        /// Overwritten by every successful Connect with the local adapter's address.
        /// </summary>
        public static byte[] abAddrLocal = new byte[] { 0xB9, 0x36, 0x09, 0x0E, 0x19, 0x00 };

        /// <summary>
        /// Each get builds a new BluetoothAddress from the static byte array.
        /// </summary>
        public static BluetoothAddress baI153 { get { return new BluetoothAddress(abAddrI153); } }
        public static BluetoothAddress baI604 { get { return new BluetoothAddress(abAddrI604); } }
        public static BluetoothAddress baI282 { get { return new BluetoothAddress(abAddrI282); } }
        public static BluetoothAddress baSENSOR { get { return new BluetoothAddress(abAddrSensor); } }

        #region CODE EVENTS
        /// <summary>
        /// Raised on the thread that hit the condition: the caller's thread for Connect, Send and
        /// Disconnect, the read-pump thread for failures inside the pump.
        /// </summary>
        public delegate void ___StatusMessage(CBluetoothDesktop objBluetoothDesktop, string strMessage);
        public event ___StatusMessage evtStatusMessage;

        /// <summary>
        /// Raised on the BlueTooth_RecvPump thread, so handlers that touch controls need to marshal
        /// to the controls' owner thread.
        /// </summary>
        public delegate void ___ReceivedRenmenoPacket(CBluetoothDesktop objBluetoothDesktop, CRenmenoPacket objRenmenoPacket);
        public event ___ReceivedRenmenoPacket ReceivedRenmenoPacket;

        public delegate void ___Disconnected(CBluetoothDesktop objBluetoothDesktop, string strReason);
        public event ___Disconnected Disconnected;
        #endregion CODE EVENTS

        #region CODE MANAGE CONNECTION

        public CBluetoothDesktop()
        {   dtLastSend = DateTime.Now; }
        /// <summary>
        /// The finalizer closes the stream only if the instance is still marked connected.
        /// </summary>
        ~CBluetoothDesktop()
        { if (bConnected) { Disconnect(); } }

        public System.Exception exLastConnectException = null;
        /// <summary>
        /// Blocks the caller until a connection succeeds, with no retry limit: each failed attempt
        /// stores its exception, raises a status message, sleeps 2 s and tries again with a fresh
        /// BluetoothClient. Only after success does it clear the shared shutdown flag and start the
        /// read pump. A failure outside the retry loop is reported by status message and is not
        /// rethrown.
        /// </summary>
        public void Connect(BluetoothAddress objBluetoothAddress)
        {
            System.Guid objServiceClass;
            int iCmdCount;
            BluetoothEndPoint objLocalEndPoint;
            string strMsg;

            try
            {
                exLastConnectException = null;
                this.objBluetoothAddress = objBluetoothAddress;
                objServiceClass = BluetoothService.SerialPort;
                objBluetoothEndPoint = new BluetoothEndPoint(objBluetoothAddress, objServiceClass);
                bConnected = false;
                iCmdCount = 0;
                while (!bConnected)
                {
                    try
                    {
                        objBluetoothClient = new BluetoothClient();
                        objBluetoothClient.Connect(objBluetoothEndPoint);
                        // The local endpoint carries this adapter's address, stored in the shared
                        // abAddrLocal.
                        objLocalEndPoint = (BluetoothEndPoint)objBluetoothClient.Client.LocalEndPoint;
                        abAddrLocal = objLocalEndPoint.Address.ToByteArray();
                        if (abAddrLocal.Length > 6) { abAddrLocal = CRenmenoPacket.abSplit(abAddrLocal, 0, 6); }   //Wants 6-bytes.

                        objStream = objBluetoothClient.GetStream();
                        bConnected = true;
                        dtmConnected = DateTime.Now;
                    }
                    catch (System.Exception ex)
                    {
                        exLastConnectException = ex;
                        iCmdCount++;

                        strMsg = string.Format("Connect retry ({0})", iCmdCount);
                        Debug.Print(strMsg);
                        if (evtStatusMessage != null) { evtStatusMessage(this, strMsg); }
                        System.Threading.Thread.Sleep(2000);
                    }
                }   //End While
                // Clearing the static flag also affects any other instance's pump that has not yet
                // seen it set.
                bPumpShutdown = false;
                // A new Thread is a foreground thread by default, so a pump blocked in Read can
                // keep the process alive until Disconnect closes the stream.
                Thread objReadPumpThread = new Thread(ReadPump);
                objReadPumpThread.Name = "BlueTooth_RecvPump";
                objReadPumpThread.Start();
                objReadPumpThread = null;
            }
            catch (System.Exception)
            {
                strMsg = string.Format("Failed to connect.");
                Debug.Print(strMsg);
                if (evtStatusMessage != null) { evtStatusMessage(this, strMsg); }
            }
        }

        public void Send(CRenmenoPacket objRenmenoPacket)
        {
            byte[] abRenmenoPacket = objRenmenoPacket.ToByteArray();
            Send(abRenmenoPacket);
        }

        public ulong iNoOfPacketsRecv = 0;
        public ulong iNoOfBytesRecv = 0;
        public ulong iNoOfPacketsSent = 0;
        public ulong iNoOfBytesSent = 0;
        /// <summary>
        /// If the last send on any instance was under 100 ms ago, it sleeps a fixed 100 ms rather
        /// than the remainder: a send 40 ms after the previous one goes out about 140 ms after it.
        /// The counters are raised before Write, so a failed write is still counted. Failures raise
        /// a status message and are rethrown.
        /// </summary>
        public void Send(byte[] abRenmenoPacket)
        {
            try
            {
                if (dtLastSend.AddMilliseconds(100) > DateTime.Now) { System.Threading.Thread.Sleep(100); }
                dtLastSend = DateTime.Now;
                iNoOfPacketsSent += 1;
                iNoOfBytesSent += (ulong)abRenmenoPacket.Length;
                objStream.Write(abRenmenoPacket, 0, abRenmenoPacket.Length);
                // Builds a CRenmenoPacket from the sent bytes only to log a checksum mismatch; by
                // then the bytes are already written.
                CRenmenoPacket objPacket = new CRenmenoPacket(abRenmenoPacket, true);   //Verify outgoing checksums;
                if (objPacket.triCheckdigitFailed == 1)
                {   Debug.Print("CheckDigit: " + objPacket.ui2Checksum.ToString("X4") + " CalcedCheckDigit: " + objPacket.uiCalcCheckDigit.ToString("X4"));
                }
            }
            catch (System.Exception ex)
            {
                string strMsg = string.Format("Failed to send.");
                Debug.Print(strMsg + " Exception " + ex);
                if (evtStatusMessage != null) { evtStatusMessage(this, strMsg + " Message: " + ex.Message); }
                throw;
            }
        }

        public void Flush()
        {
            objStream.Flush();
        }

        /// <summary>
        /// Loops until the shared flag is set or a read throws. Each pass blocks for one whole
        /// frame, raises it, then waits up to 100 ms on evtShutdown, so without a Disconnect it
        /// hands out at most about ten packets per second.
        /// </summary>
        private void ReadPump()
        {
            try
            {   while (!bPumpShutdown)
                {
                    var abMsg = abReadRenmenoPacket();
                    // A CRenmenoPacket is built from the frame only when a handler is attached.
                    if (ReceivedRenmenoPacket != null) { ReceivedRenmenoPacket(this, new CRenmenoPacket(abMsg, true)); }
                    evtShutdown.WaitOne(100);
                }
                Debug.Print("CBluetoothDesktop::ReadPump() Shutdown.");
            }
            catch (System.Exception ex)
            {   Debug.Print("CBluetoothDesktop::ReadPump() Shutdown.");
                // EndOfStreamException derives from IOException, so a stream ending after
                // Disconnect is also a quiet exit.
                if (ex is System.IO.IOException && bPumpShutdown) { return; }    //Normal Exit: Connection was aborted by reason of underlying connection closing by priorly doing a Disconnect() by system.;
                string strMsg = string.Format("Failed to received messages (pump).");
                Debug.Print(strMsg + " Exception " + ex);
                if (evtStatusMessage != null) { evtStatusMessage(this, strMsg + " Message: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns one frame: the 0x7E start byte, two length bytes, then the body. The first
        /// length byte L counts the whole frame, so L - 3 more bytes are read; for L = 20 it reads
        /// 17 and returns 20 bytes. The second length byte is kept but not used for the size.
        /// Failures raise a status message and are rethrown, which ends the read pump.
        /// </summary>
        public byte[] abReadRenmenoPacket()
        {
            try
            {
                List<byte> lstbMessage = new List<byte>();                
                byte[] abBuffer = new byte[1];
                int iBytesRead = objStream.Read(abBuffer, 0, 1);
                // If the first Read returns 0, the buffer keeps its initial 0, so the loop is
                // entered and throws EndOfStreamException.
                while (abBuffer[0] != 0x7E)
                {
                  // Skips a stray byte to resync on the next frame start; only the stream's end
                  // stops it.
                  if (iBytesRead <= 0) { throw (new System.IO.EndOfStreamException()); }
                  iBytesRead = objStream.Read(abBuffer, 0, 1);
                }
                lstbMessage.Add(0x7E);

                int iMessageLengthMinusChecksum;
                byte[] abBufferMessageLength = new byte[2];
                // A Read may return fewer bytes than asked for; if only one arrives, the second is
                // read on its own.
                iBytesRead = objStream.Read(abBufferMessageLength, 0, 2);
                if (iBytesRead == 1) { objStream.Read(abBufferMessageLength, 1, 1); }
                iMessageLengthMinusChecksum = abBufferMessageLength[0];
                // L = 3 gives a 3-byte frame with no body. L below 3 makes the count negative, so
                // allocating the buffer throws OverflowException and the read fails.
                iMessageLengthMinusChecksum -= 3;
                lstbMessage.AddRange(abBufferMessageLength);

                // read the rest of the message in one go
                byte[] abBufferMessage = new byte[iMessageLengthMinusChecksum];
                int iOffset = 0;
                // Loops because one Read can return only part of the body.
                while (iOffset < iMessageLengthMinusChecksum)
                {
                    iBytesRead = objStream.Read(abBufferMessage, iOffset, iMessageLengthMinusChecksum - iOffset);
                    // When the stream ends mid-frame, the incomplete frame is not returned.
                    if (iBytesRead <= 0) { throw (new System.IO.EndOfStreamException()); }
                    iOffset += iBytesRead;
                }
                lstbMessage.AddRange(abBufferMessage);
                // Counters rise only for complete frames.
                iNoOfPacketsRecv += 1;
                iNoOfBytesRecv += (ulong)lstbMessage.Count;
                return lstbMessage.ToArray();
            }
            catch (System.Exception ex)
            {
                string strMsg = string.Format("Failed to read packet.");
                Debug.Print(strMsg + " Exception " + ex);
                if (evtStatusMessage != null) { evtStatusMessage(this, strMsg + " Message: " + ex.Message); }
                throw;
            }
        }

        /// <summary>
        /// Sets the static flag, which stops every instance's pump, wakes one waiting pump, and
        /// closes this stream so a pump blocked in Read fails out. Failures raise a status message
        /// and are rethrown.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                bPumpShutdown = true;
                evtShutdown.Set();
                // Close is called before bConnected is cleared, so a failure here leaves
                // bConnected true. If objStream is null, as when Connect never succeeded, this throws.
                objStream.Close();
                objStream.Dispose();
                bConnected = false;
                dtmDisconnected = DateTime.Now;
            }
            catch (System.Exception ex)
            {
                string strMsg = string.Format("Failed to disconnect.");
                Debug.Print(strMsg + " Exception " + ex);
                if (evtStatusMessage != null) { evtStatusMessage(this, strMsg + " Message: " + ex.Message); }
                throw;
            }
        }

        #endregion CODE MANAGE CONNECTION
    }   //EoC
}   //EoN
