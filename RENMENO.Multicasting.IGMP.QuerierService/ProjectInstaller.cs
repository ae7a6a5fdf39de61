/*
 * Installer picked up by installation tooling that registers the querier as an automatically
 * started Windows service running under the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RENMENO.Multicasting.IGMP.QuerierService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;

        private ServiceProcessInstaller _queryServiceProcessInstaller;
        private ServiceInstaller _querierServiceInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here must match the one QuerierService assigns itself, or the
        /// installed entry would not correspond to the running service.
        /// </summary>
        private void InitializeComponent()
        {
            _queryServiceProcessInstaller = new ServiceProcessInstaller();
            _querierServiceInstaller = new ServiceInstaller();
            // 
            // _queryServiceProcessInstaller
            // 
            _queryServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            _queryServiceProcessInstaller.Password = null;
            _queryServiceProcessInstaller.Username = null;
            // 
            // _querierServiceInstaller
            // 
            _querierServiceInstaller.DisplayName = "RENMENO IGMP Querier Service";
            _querierServiceInstaller.ServiceName = "RENMENO IGMP Querier Service";
            _querierServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // Installers
            // 
            Installers.AddRange(new Installer[]
                                    {
                                        _queryServiceProcessInstaller,
                                        _querierServiceInstaller
                                    });
        }

        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
