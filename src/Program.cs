using System.ServiceProcess;
using System.Timers;



namespace ValroVia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            

            // The process hosts exactly one service, and ServiceBase.Run blocks until the service
            // stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);


            
        }
    }
}
