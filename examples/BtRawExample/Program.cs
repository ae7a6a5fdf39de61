using System;
using System.Threading;
using RenmenoBtRaw.Packets;

namespace RenmenoBtRaw.Example
{
    /// <summary>
    /// Example of RenmenoBtRaw: connects to the sensor, sends each frame given in hex on the
    /// command line, prints each packet received, then disconnects.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var received = new Semaphore(0, int.MaxValue);
            var objBluetoothDesktop = new CBluetoothDesktop();
            objBluetoothDesktop.evtStatusMessage += (sender, strMessage) => Console.WriteLine("Status: " + strMessage);
            objBluetoothDesktop.ReceivedRenmenoPacket += (sender, objPacket) =>
            {
                Console.WriteLine("Received {0} bytes, checksum {1}", objPacket.ToByteArray().Length,
                                  objPacket.triCheckdigitFailed == 0 ? "right" : objPacket.triCheckdigitFailed == 1 ? "wrong" : "none");
                // The data table packet reads its gap index at payload byte 58.
                if (objPacket.abPayLoad.Length > 58)
                {
                    Console.Write(new CRenmenoPacket_61XXXX01(objPacket).ToString());
                }
                received.Release();
            };

            objBluetoothDesktop.Connect(CBluetoothDesktop.baSENSOR);
            Console.WriteLine("Connected; local radio {0}", BitConverter.ToString(CBluetoothDesktop.abAddrLocal));
            foreach (var strHex in args)
            {
                var abFrame = new byte[strHex.Length / 2];
                for (int i = 0; i < abFrame.Length; i++) { abFrame[i] = Convert.ToByte(strHex.Substring(2 * i, 2), 16); }
                objBluetoothDesktop.Send(abFrame);
            }
            for (int i = 0; i < args.Length && received.WaitOne(5000); i++) { }
            objBluetoothDesktop.Disconnect();
        }
    }
}
