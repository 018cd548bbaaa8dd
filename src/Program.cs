using System.ServiceModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace WCFServiceNamespace
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            // Only one service is hosted in this process.
            ServicesToRun = new ServiceBase[] { new Service1() };

            // Blocks until the service manager stops every service in the array.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
