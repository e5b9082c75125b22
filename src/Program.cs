using System.ServiceProcess;
using Calbevex.EDL;
using Calbevex.EDL.Configuration;

namespace Calbevex.EDL.TraceService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            // This process hosts only the one service.
            ServicesToRun = new ServiceBase[] { new TraceService() };

            // Blocks until the service control manager stops every service in the array.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
