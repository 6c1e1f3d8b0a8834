/*
 * Entry point: hands one ServiceMain instance to the Windows service host via ServiceBase.Run.
 */
using System.ServiceProcess;

namespace AirCatchService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
					new ServiceMain() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
