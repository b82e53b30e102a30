/*
 * Entry point that hands one MdcWebApiService instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace MdcWebApiService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new MdcWebApiService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
