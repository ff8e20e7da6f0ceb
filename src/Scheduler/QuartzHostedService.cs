/*
 * Hosted service that starts a Quartz scheduler when the host starts and shuts it down when the
 * host stops. On start it plugs in the DI-backed job factory and registers one job and one cron
 * trigger for each JobSchedule from the container, and only then starts the scheduler.
 */
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Spi;

namespace TimeTracking.Scheduler
{
    public class QuartzHostedService : IHostedService
    {
        private readonly ISchedulerFactory _schedulerFactory;
        private readonly IJobFactory _jobFactory;
        private readonly IEnumerable<JobSchedule> _jobSchedules;

        public QuartzHostedService(
            ISchedulerFactory schedulerFactory,
            IJobFactory jobFactory, 
            IEnumerable<JobSchedule> jobSchedules)
        {
            _schedulerFactory = schedulerFactory;
            _jobSchedules = jobSchedules;
            _jobFactory = jobFactory;
        }

        //Это IScheduler
        public IScheduler Scheduler { get; set; }

        /// <summary>
        /// The job factory is set before any job is scheduled or the scheduler starts, so every job
        /// instance is resolved through it.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            Scheduler = await _schedulerFactory.GetScheduler(cancellationToken);
            Scheduler.JobFactory = _jobFactory;

            foreach(var jobSchedule in _jobSchedules)
            {
                var job = CreateJob(jobSchedule);
                var trigger = CreateTrigger(jobSchedule);

                // Job and trigger keys come from the job type's full name, so two schedules for
                // the same job type would use the same keys.
                await Scheduler.ScheduleJob(job, trigger, cancellationToken);
            }
            await Scheduler.Start(cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Scheduler is still null if StartAsync never ran or failed before assigning it.
            if (Scheduler != null)
            {
                await Scheduler.Shutdown(cancellationToken);
            }
        }

        private static IJobDetail CreateJob(JobSchedule schedule)
        {
            var jobType = schedule.JobType;
            // The job's key is the type's full name, and its description is the short type name.
            return JobBuilder.Create(jobType)
                .WithIdentity(jobType.FullName)
                .WithDescription(jobType.Name)
                .Build();
        }

        private static ITrigger CreateTrigger(JobSchedule schedule)
        {
            // The trigger key adds ".trigger" to the job type's full name, and the cron text is
            // also stored as the trigger's description.
            return TriggerBuilder.Create()
                .WithIdentity($"{schedule.JobType.FullName}.trigger")
                .WithCronSchedule(schedule.CronExpression)
                .WithDescription(schedule.CronExpression)
                .Build();
        }

    }
}
