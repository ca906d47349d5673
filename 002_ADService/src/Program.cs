/*
 * Runs a single UpdateCacheService instance under the Windows service control manager.
 */
using System.ServiceProcess;

namespace ADService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new UpdateCacheService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
