/*
 * Example command-line client: it checks for six arguments, looks up the querier service's TCP
 * port and builds a Remoting proxy to the controller object at that port. It then makes one call
 * that passes the arguments through, parsed to the types the interface takes. The exit code gives
 * the outcome: 2 for wrong usage, 1 for any exception (a parse failure, a missing port file or a
 * Remoting error), and 0 once the call has returned.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;
using RENMENO.Multicasting.IGMP.QuerierController;

namespace RENMENO.Multicasting.IGMP.QuerierClient
{
    /// <summary>
    /// Example client of the RENMENO IGMP Querier Service: finds the port the service published
    /// and asks it over Remoting to send IGMP queries.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: QuerierClient.exe igmpVersion timespan delay nic multicastIp maxRespTime");
                return 2;
            }

            try
            {
                // The channel is registered without a port, so it serves only outgoing calls.
                ChannelServices.RegisterChannel(new TcpChannel(), false);
                var url = String.Format("tcp://localhost:{0}/RENMENO_MulticastQuerierController.rem", ReadServicePort());
                // GetObject only builds the proxy, so a service that can't be reached shows up as
                // an exception at the call below, not here.
                var querier = (IMulticastQuerier)Activator.GetObject(typeof(IMulticastQuerier), url);

                querier.SendingIgmpQueries(ushort.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]),
                                           args[3], args[4], byte.Parse(args[5]));
                Console.WriteLine("The querier service sends IGMP v{0} queries for {1} from {2}.", args[0], args[4], args[3]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The port from the registry where the service could write it, else from its spw.conf.
        /// </summary>
        private static int ReadServicePort()
        {
            // The registry value wins when present; a missing key or value falls through to the
            // file.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RENMENO\SunnyExplorer"))
            {
                var port = key == null ? null : key.GetValue("RemotePort");
                if (port != null)
                {
                    return Convert.ToInt32(port);
                }
            }

            var path = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), @"RENMENO\SunnyExplorer\");
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(path, "spw.conf"))))
            {
                // The port is the file's first four bytes, read as one little-endian 32-bit
                // integer.
                return reader.ReadInt32();
            }
        }
    }
}
