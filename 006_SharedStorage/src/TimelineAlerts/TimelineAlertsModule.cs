/*
 * Autofac module that registers the alert report items cache, the timeline state reader, the alert
 * database and the alert service, each as a single shared instance.
 */
using Autofac;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertsModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Caching.TimelineAlertsReportItemsCache>().SingleInstance();
            builder.RegisterType<TimestampedTimelineStateReader>().SingleInstance();
            builder.RegisterType<TimelineAlertsDatabase>().SingleInstance();
            builder.RegisterType<TimelineAlertsService>().SingleInstance();
        }
    }
}
