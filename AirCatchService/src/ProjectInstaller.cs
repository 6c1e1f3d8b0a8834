/*
 * Installs the service and starts it right after installation through the service control manager.
 * A failed start is logged rather than rethrown, so the exception does not leave the handler.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace AirCatchService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Service account (LocalSystem) and automatic start type are set in InitializeComponent.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceInstaller1.ServiceName))
                {
                    // Start only sends the start request; it does not wait for the service to
                    // reach Running.
                    serviceController.Start();
                }
            }
            catch (System.Exception ex)
            {
                AirCatch.SupportFunctions.ErrorLog("ProjectInstaller:AfterInstall : " + ex.Message);
            }
        }
    }
}
