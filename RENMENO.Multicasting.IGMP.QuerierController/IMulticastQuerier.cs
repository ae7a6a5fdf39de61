namespace RENMENO.Multicasting.IGMP.QuerierController
{
    /// <summary>
    /// Interface of the Multicast Querier Controller, to work together with the AppDom Controller Client.
    /// </summary>
    public interface IMulticastQuerier
    {
        /// <summary>
        /// Sends the IGMP queries.
        /// </summary>
        /// <param name="igmpVersion">The igmp version.</param>
        /// <param name="timespan">The timespan.</param>
        /// <param name="delay">The delay.</param>
        /// <param name="nic">The nic.</param>
        /// <param name="multicastIp">The multicast ip.</param>
        /// <param name="maxRespTime">Maximum response time</param>
        void SendingIgmpQueries(ushort igmpVersion, int timespan, int delay, string nic, string multicastIp, byte maxRespTime);
    }
}
