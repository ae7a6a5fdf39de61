/*
 * Hands a single QuerierService to ServiceBase.Run, which blocks while the service control manager
 * drives it.
 */
using System.ServiceProcess;

namespace RENMENO.Multicasting.IGMP.QuerierService
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new QuerierService() });
        }
    }
}
