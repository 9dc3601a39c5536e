/*
 * Autofac module that registers the folder, group, group list, activity and entity services, their
 * readers and their change generators. These include the tag and location change generators from
 * other namespaces.
 */
using Autofac;
using Shared.Storage.Locations;
using Shared.Storage.Tagging;

namespace Shared.Storage.TimelineEntities
{
    public class TimelineEntitiesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // SingleInstance makes the container create one instance of each type and hand it to
            // every consumer, so any state these classes hold is shared by all callers.
            builder.RegisterType<FolderService>().SingleInstance();
            builder.RegisterType<GroupService>().SingleInstance();
            builder.RegisterType<TimelineEntityService>().SingleInstance();
            builder.RegisterType<FolderReader>().SingleInstance();
            builder.RegisterType<GroupReader>().SingleInstance();
            builder.RegisterType<GroupListReader>().SingleInstance();

            builder.RegisterType<FolderServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<GroupServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<GroupListServiceChangeGenerator>().SingleInstance();

            builder.RegisterType<ActivityService>().SingleInstance();
            builder.RegisterType<ActivityServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<TagServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<LocationServiceChangeGenerator>().SingleInstance();
        }
    }
}
