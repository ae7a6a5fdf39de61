/*
 * Runs as a Windows service that hosts MulticastQuerierController over a local-only .NET Remoting
 * TCP channel and sends IGMP queries on a timer once that controller raises its start event. The
 * constructor registers the channel on a system-chosen port and subscribes StartIgmpQuerierHandler
 * to the event. OnStart then publishes the port under HKLM, or in a file if the registry write
 * throws, and arms the timer. StartIgmpQuerierHandler fills the shared query state and restarts
 * the timer, and IgmpQuerierTimer_Elapsed reads that state on each tick until the end time passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Timers;
using Microsoft.Win32;
using RENMENO.Multicasting.IGMP.QuerierController;
using Timer = System.Timers.Timer;

namespace RENMENO.Multicasting.IGMP.QuerierService
{
    public sealed class QuerierService : ServiceBase
    {
		/// <summary>
		/// Names of the registry subkeys and values OnStart uses to publish the channel port and
		/// the time it was written.
		/// </summary>
		private const string KeyRemoteport = "RemotePort";
		private const string KeyTimestamp = "Timestamp";
		private const string KeySunnyexplorer = "SunnyExplorer";
        private const string KeySoftware = "SOFTWARE";
		private const string KeyRenmeno = "RENMENO";

		/// <summary>
		/// Puts the exception text and its inner exception on separate lines of one event log
		/// entry.
		/// </summary>
		private const string ExceptionFormater = "{0}\n\nInnerException:\n{1}";

        private IContainer components;
        
        /// <summary>
        /// Set once in the constructor; OnStart reads the port the system assigned to it.
        /// </summary>
        private readonly IChannel _serverTcpChannel;
        /// <summary>
        /// Shared by OnStart (arming), StartIgmpQuerierHandler (interval and restart),
        /// IgmpQuerierTimer_Elapsed (stop on expiry) and OnStop.
        /// </summary>
        private readonly Timer _igmpQuerierTimer = new Timer();

        /// <summary>
        /// Query state written by StartIgmpQuerierHandler and read on every tick; until a start
        /// request arrives _queryEndTime holds DateTime.MinValue.
        /// </summary>
        private List<IPAddress> _sourceIpAddresses;
        private IPAddress _multicastGroup;
        private byte _maxResponseTime;
        private DateTime _queryEndTime;
        private IgmpVersion _queryProtocolVersion;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "RENMENO IGMP Querier Service";
        }

        /// <summary>
        /// Any failure here is logged and rethrown, so the service object is never created with a
        /// half-registered channel.
        /// </summary>
        public QuerierService()
        {
            try
            {
                InitializeComponent();

                MulticastQuerierController.StartIgmpQuerierEvent += StartIgmpQuerierHandler;

                IDictionary channelProperties = new Hashtable();
                // Port 0 lets the system choose a free port, which is why OnStart must look the
                // actual port up afterwards.
                channelProperties["port"] = 0;
                // Makes the channel refuse requests from other machines, so only local clients can
                // reach the controller.
                channelProperties["rejectRemoteRequests"] = true;

                _serverTcpChannel = new TcpChannel(channelProperties, null, null);
                ChannelServices.RegisterChannel(_serverTcpChannel, false);
                // Singleton mode means one controller instance serves every client call made to
                // this object URI.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(MulticastQuerierController),
                                                                    "RENMENO_MulticastQuerierController.rem",
                                                                    WellKnownObjectMode.Singleton);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        protected override void OnStart(string[] args)
        {
            Uri tcpChannelUri = null;

            bool somethingFail = false;

            try
            {
                // ChannelUris lists the URIs the listening channel answers on; only the first one
                // is used, and only for its port number.
                var channelDataStore = (ChannelDataStore)((TcpChannel)_serverTcpChannel).ChannelData;

                if (channelDataStore.ChannelUris.Length > 0)
                {
                    tcpChannelUri = new Uri(channelDataStore.ChannelUris[0]);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(String.Format(ExceptionFormater, ex, ex.InnerException), 
                                                    EventLogEntryType.Error);
                throw;
            }

            // Without a port no client could locate the controller, so start is aborted and the
            // service fails to start.
            if (tcpChannelUri == null)
            {
                EventLog.WriteEntry("Could not start the QuerierService, no port was found.");
                throw new InvalidProgramException();
            }

            try
            {
                // Absolute path under HKLM built from the three key constants; a missing key makes
                // OpenSubKey return null rather than throw.
                string path = String.Format("\\{0}\\{1}\\{2}\\", KeySoftware, KeyRenmeno, KeySunnyexplorer);
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(path, true);

                // Opens or creates each level in turn; a null at any level skips the remaining
                // writes without setting somethingFail, so the file fallback runs only when an
                // exception was thrown.
                if (reg == null)
                {
                    var regSoftware = Registry.LocalMachine.OpenSubKey(KeySoftware, true) ??
                                       Registry.LocalMachine.CreateSubKey(KeySoftware);
                    if (regSoftware != null)
                    {
                        var regRenmeno = regSoftware.OpenSubKey(KeyRenmeno, true) ??
                                      regSoftware.CreateSubKey(KeyRenmeno);
                        if (regRenmeno != null)
                        {
                            var regSunnyexplorer = regRenmeno.OpenSubKey(KeySunnyexplorer, true) ??
                                                    regRenmeno.CreateSubKey(KeySunnyexplorer);
                            if (regSunnyexplorer != null)
                            {
                                // Both values are stored as QWord; the timestamp is the UTC time
                                // as the 64-bit value produced by DateTime.ToBinary.
                                regSunnyexplorer.SetValue(KeyRemoteport, 
                                                          tcpChannelUri.Port, 
                                                          RegistryValueKind.QWord);
                                regSunnyexplorer.SetValue(KeyTimestamp,
                                                          DateTime.UtcNow.ToBinary(), 
                                                          RegistryValueKind.QWord);
                                regSunnyexplorer.Close();
                            }
                            regRenmeno.Close();
                        }
                        regSoftware.Close();
                    }
                }
                else
                {
                    reg.SetValue(KeyRemoteport, tcpChannelUri.Port, RegistryValueKind.QWord);
                    reg.SetValue(KeyTimestamp, DateTime.UtcNow.ToBinary(), RegistryValueKind.QWord);
                    reg.Close();
                }
            }
            catch (Exception ex)
            {
                somethingFail = true;
                EventLog.WriteEntry(String.Format(ExceptionFormater, ex, ex.InnerException),
                                                    EventLogEntryType.Error);
            }

            // Fallback when the registry write threw: the port goes to spw.conf under the common
            // application data folder, replacing any earlier file.
            if (somethingFail)
            {
                try
                {
                    var path = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData), @"RENMENO\SunnyExplorer\");
                    var fullPath = Path.Combine(path, "spw.conf");

                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    using (var fs = new FileStream(fullPath,
                                                    FileMode.Create,
                                                    FileAccess.Write,
                                                    FileShare.Read))
                    using (var sw = new BinaryWriter(fs))
                    {
                        // BinaryWriter writes the int port as 4 little-endian bytes, e.g. port
                        // 50123 becomes the bytes CB C3 00 00.
                        sw.Write(tcpChannelUri.Port);
                    }
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(String.Format(ExceptionFormater, ex, ex.InnerException), 
                                                        EventLogEntryType.Error);
                    // Rethrown because at this point neither the registry nor the file holds the
                    // port, so clients could not find it.
                    throw;
                }
            }

            try
            {
                // The timer starts at its default interval; since _queryEndTime is still
                // DateTime.MinValue, the first tick takes the expired branch and stops it until a
                // start request arrives.
                _igmpQuerierTimer.BeginInit();
                _igmpQuerierTimer.Elapsed += IgmpQuerierTimer_Elapsed;
                _igmpQuerierTimer.Enabled = true;
                _igmpQuerierTimer.EndInit();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(String.Format(ExceptionFormater, ex, ex.InnerException),
                                                        EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Only halts further ticks; unlike the expiry branch in IgmpQuerierTimer_Elapsed, no
        /// IGMPv2 Leave is sent here.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                _igmpQuerierTimer.Stop();
                _igmpQuerierTimer.Enabled = false;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Resolves nic to the IPv4 source addresses to query from, taking either an IP address
        /// string or a NetworkInterface.Id. Failures are logged through serviceBase's event log and
        /// rethrown.
        /// </summary>
        private static IEnumerable<IPAddress> ParseNetworkInterface(string nic, ServiceBase serviceBase)
        {
            try
            {
                var allAddresses = new List<IPAddress>();

                IPAddress ipAddress;
                if (IPAddress.TryParse(nic, out ipAddress))
                {
                    var isIPAnyAddress = ipAddress.Equals(IPAddress.Any);

                    foreach(var iaddr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    {
                        if (iaddr.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        
                        // An exact match returns at once with only the requested address, ignoring
                        // any others.
                        if(iaddr.Equals(ipAddress) && !isIPAnyAddress)
                        {
                            allAddresses.Add(ipAddress);
                            return allAddresses.ToArray();
                        }

                        if (isIPAnyAddress)
                        {
                            allAddresses.Add(iaddr);
                        }
                    }

                    if (allAddresses.Count > 0)
                    {
                        return allAddresses.ToArray();
                    }
                }
                else
                {
                    // Non-address text is compared with each adapter's Id, and all IPv4 unicast
                    // addresses of the matching adapter are taken.
                    var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (var networkInterface in networkInterfaces)
                    {
                        if (networkInterface.Id != nic)
                        {
                            continue;
                        }

                        var ipProperties = networkInterface.GetIPProperties();

                        if (ipProperties.UnicastAddresses.Count > 0)
                        {
                            for (int i = 0; i < ipProperties.UnicastAddresses.Count; i++)
                            {
                                var currentAddress = ipProperties.UnicastAddresses[i].Address;

                                if (currentAddress.AddressFamily != AddressFamily.InterNetwork)
                                {
                                    continue;
                                }

                                allAddresses.Add(currentAddress);
                            }

                            // An adapter with no IPv4 address does not end the search; the loop
                            // moves on and falls through to the exception below.
                            if (allAddresses.Count > 0)
                            {
                                return allAddresses.ToArray();
                            }
                        }
                    }
                }

                // Reached when the address is not local or no adapter with that Id has an IPv4
                // address.
                throw new InvalidOperationException("Not found the network interface.");
            }
            catch(Exception ex)
            {
                serviceBase.EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Invoked through the controller's start event. It stores the query settings in the
        /// fields, sends a first query at once and then repeats every delay seconds until timespan
        /// plus 10 seconds have passed.
        /// </summary>
        private void StartIgmpQuerierHandler(ushort igmpVersion,
                                               int timespan,
                                               int delay,
                                               string nic,
                                               string multicastIp,
                                               byte maxRespTime)
        {
            try
            {
                IPAddress multicastGroup;
                // The group is checked first, so a bad group throws before any field or the timer
                // is changed.
                if (!IPAddress.TryParse(multicastIp, out multicastGroup))
                {
                    throw new InvalidOperationException("Could not parse the multicast group.");
                }

                _sourceIpAddresses = new List<IPAddress>(ParseNetworkInterface(nic, this));
                _multicastGroup = multicastGroup;
                _queryProtocolVersion = (IgmpVersion)igmpVersion;
                // Example: timespan 60 and delay 5 give an end time 70 seconds from now, with a
                // query about every 5 seconds until then.
                _queryEndTime = DateTime.Now.AddSeconds(timespan + 10 /*compensate delay*/);
                _maxResponseTime = maxRespTime;
                
                // A delay of zero or less makes the Interval setter throw; by then the other
                // fields are already overwritten, and the exception is logged and rethrown.
                _igmpQuerierTimer.Interval = delay * 1000;
                _igmpQuerierTimer.Start();
                // A direct call sends the first query without waiting one interval; any exception
                // it throws is logged there and again in this method's catch.
                IgmpQuerierTimer_Elapsed(null, null);

                EventLog.WriteEntry("RENMENO.Multicasting.IGMP.QuerierService",
                                    String.Format("Starting the multicast support. " +
                                                "[IGMP {0}, Until: {1}, Multicast Group: {2}]",
                                                _queryProtocolVersion, _queryEndTime, _multicastGroup));
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Called by the timer and once directly by StartIgmpQuerierHandler, which passes null
        /// sender and args. Once the end time is past it stops the timer; otherwise it sends one
        /// query from each source address.
        /// </summary>
        private void IgmpQuerierTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (DateTime.Now > _queryEndTime)
                {
                    _igmpQuerierTimer.Stop();
                    // Resetting to MinValue keeps every later tick on this expired branch until a
                    // new start request sets a fresh end time.
                    _queryEndTime = DateTime.MinValue;

                    // Only IGMPv2 gets a closing Leave for the group, sent from each source
                    // address with the stored response time.
                    if (_queryProtocolVersion == IgmpVersion.Two)
                    {
                        _sourceIpAddresses.ForEach(ip => IgmpManager.SendV2Leave(ip,
                                                                                _maxResponseTime,
                                                                                _multicastGroup));
                    }

                    return;
                }

                // IGMPv1 queries carry no response time; every other version value is sent as an
                // IGMPv2 query with _maxResponseTime.
                switch (_queryProtocolVersion)
                {
                    case IgmpVersion.One:
                        _sourceIpAddresses.ForEach(ip => IgmpManager.SendV1Query(ip, _multicastGroup));
                        break;
                    default:
                        _sourceIpAddresses.ForEach(ip => IgmpManager.SendV2Query(ip,
                                                                                _maxResponseTime,
                                                                                _multicastGroup));
                        break;
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }
    }
}
