/*
 * Creates and starts the default Quartz scheduler, then schedules SMSJob to fire at once and every
 * 10 seconds forever. Each async Quartz call is blocked on with GetAwaiter().GetResult(), so Start
 * returns only after scheduling is done.
 */
using Quartz;
using Quartz.Impl;

namespace SMSScheduler
{
    public class JobScheduler
    {
        public static void Start()
        {
            SMSUtilities.WriteToFile("SMS service JobScheduler  Start");
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
            scheduler.Start().GetAwaiter().GetResult();

            IJobDetail job = JobBuilder.Create<SMSJob>().Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("trigger1", "group1")
                .StartNow()
                .WithSimpleSchedule(x => x.WithIntervalInSeconds(10).RepeatForever()).Build();

            scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }
    }
}
