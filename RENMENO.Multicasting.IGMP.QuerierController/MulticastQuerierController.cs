using System;

namespace RENMENO.Multicasting.IGMP.QuerierController
{
    /// <summary>
    /// Contains control logic; only allows AppDom to control the querier.
    /// </summary>
    public class MulticastQuerierController : MarshalByRefObject, IMulticastQuerier
    {
        //Event delegate
        public delegate void SendingIgmpQueriesDelegate(ushort igmpVersion, int timespan, int delay,
            string nic, string multicastIp, byte maxRespTime);

        /// <summary>
        /// The delegate that starts the IGMP querier.
        /// </summary>
        public static SendingIgmpQueriesDelegate StartIgmpQuerierEvent { get; set; }

        /// <summary>
        /// Sends the IGMP queries.
        /// </summary>
        /// <param name="igmpVersion">The igmp version.</param>
        /// <param name="timespan">The timespan.</param>
        /// <param name="delay">The delay.</param>
        /// <param name="nic">The nic.</param>
        /// <param name="multicastIp">The multicast ip.</param>
        /// <param name="maxRespTime">Maximum response time</param>
        public void SendingIgmpQueries(ushort igmpVersion, int timespan, int delay, string nic, string multicastIp, byte maxRespTime)
        {
            // The handler is a static property, so it is shared by every instance in this
            // AppDomain; a call through a cross-domain proxy runs here and reaches whatever the
            // host set. With no handler set the call does nothing and reports nothing.
            if (StartIgmpQuerierEvent != null)
            {
                // Arguments pass through unchanged; no value is checked here, so range rules
                // belong to the handler.
                StartIgmpQuerierEvent.Invoke(igmpVersion, timespan, delay, nic, multicastIp, maxRespTime);
            }
        }
    }
}
