/*
 * Entry point that hands one OverSslClient instance to the Service Control Manager;
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace Fenrotec.OverSslClient
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new OverSslClient()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
