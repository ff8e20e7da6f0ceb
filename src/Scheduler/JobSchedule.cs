/*
 * Pairs a job type with the cron expression on which the scheduler should trigger it.
 */
using System;

namespace TimeTracking.Scheduler
{
    public class JobSchedule
    {
        public JobSchedule(Type jobType, string cronExpression)
        {
            JobType = jobType;
            CronExpression = cronExpression;
        }

        public Type JobType { get; }

        public string CronExpression { get; }
    }
}
