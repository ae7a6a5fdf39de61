namespace RENMENO.Multicasting.IGMP.QuerierController
{
    /// <summary>
    /// Interface of Multicast Querier Cotrollerial to work together of AppDom Controller Client.
    /// </summary>
    public interface IMulticastQuerier
    {
        /// <summary>
        /// Sendings the igmp querieris.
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
