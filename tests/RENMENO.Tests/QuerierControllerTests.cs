/*
 * Two checks of how the querier service is hosted. The first checks that the Remoting controller
 * passes a call's six arguments unchanged to the static handler its host assigns. The second
 * checks that the service assembly carries one installer type that installutil would run, set up
 * as an automatic service under LocalSystem.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using RENMENO.Multicasting.IGMP.QuerierController;
using RENMENO.Multicasting.IGMP.QuerierService;
using Xunit;

namespace RENMENO.Tests
{
    public class QuerierControllerTests
    {
        [Fact]
        public void ControllerHandsTheCallToTheHandlerItsHostSet()
        {
            object[] received = null;
            // The handler is static and shared by the whole process, so it is cleared in finally
            // and no later test sees this one.
            MulticastQuerierController.StartIgmpQuerierEvent =
                (version, timespan, delay, nic, group, maxRespTime) => received = new object[] { version, timespan, delay, nic, group, maxRespTime };
            try
            {
                new MulticastQuerierController().SendingIgmpQueries(2, 30, 5, "lo", "239.1.2.3", 100);
            }
            finally
            {
                MulticastQuerierController.StartIgmpQuerierEvent = null;
            }
            // The expected values carry the interface's own types, ushort for the version and byte
            // for the response time, because boxed values of different types don't compare equal.
            Assert.Equal(new object[] { (ushort)2, 30, 5, "lo", "239.1.2.3", (byte)100 }, received);
        }

        [Fact]
        public void InstallutilFindsTheInstallerOfTheService()
        {
            // Single fails the test if no type, or more than one type, carries RunInstaller(true).
            var installerType = typeof(ProjectInstaller).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                              .Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            var installers = ((Installer)Activator.CreateInstance(installerType)).Installers;

            var service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("RENMENO IGMP Querier Service", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
