/*
 * Windows service host whose only work on start is starting the job scheduler.
 */
using System.ServiceProcess;

namespace SMSScheduler
{
    public class SMSScheduler : ServiceBase
    {
        public SMSScheduler()
        {
            ServiceName = "SMSScheduler";
        }

        protected override void OnStart(string[] args)
        {
            JobScheduler.Start();
        }
    }
}
