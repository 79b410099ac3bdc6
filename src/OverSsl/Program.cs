using System.ServiceProcess;

namespace Fenrotec.OverSsl
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new OverSslClient() 
			};
            // Run blocks until every service in the array has stopped, so Main returns only when
            // the service process is finishing.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
