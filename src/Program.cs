/*
 * Logs startup, then runs the SMSScheduler Windows service through ServiceBase.Run, which blocks
 * until the service stops.
 */
using System.ServiceProcess;

namespace SMSScheduler
{
    static class Program
    {
        static void Main()
        {
            SMSUtilities.WriteToFile("SMS service Start");
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SMSScheduler()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
