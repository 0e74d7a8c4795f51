using System.ServiceProcess;

namespace CLUBSCHEDULER.DataSynchService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The service control manager runs every service in this array within one process;
            // this process hosts only the sync service.
            ServiceBase[] ServicesToRun;
            
            ServicesToRun = new ServiceBase[]
            {
                new DataSynchService()
            };
             
            ServiceBase.Run(ServicesToRun);
        }
    }
}
