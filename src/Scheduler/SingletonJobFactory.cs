/*
 * Quartz job factory that resolves each job instance from the dependency injection container by
 * the job's type.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz.Spi;
using Quartz;
using System;

namespace TimeTracking.Scheduler
{
    internal class SingletonJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public SingletonJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // GetRequiredService throws when the job type is not registered, so each scheduled job
            // type must be added to the container.
            return _serviceProvider.GetRequiredService(bundle.JobDetail.JobType) as IJob;
        }

        /// <summary>
        /// Left empty because the container, not Quartz, owns the lifetime of the resolved job
        /// instances.
        /// </summary>
        public void ReturnJob(IJob job) 
        {
        }

    }
}
