using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace PluginHost
{
    /// <summary>
    /// The client's timeline types as the plug-ins register them; it makes their activities and
    /// groups too.
    /// </summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineEntityFactory
    {
        private readonly TextWriter _output;

        public TimelineTypeRegistry(TextWriter output)
        {
            _output = output;
        }

        public Dictionary<Guid, TimelineType> TimelineTypes { get; } = new Dictionary<Guid, TimelineType>();

        public Dictionary<Guid, Func<Timeline>> TimelineFactories { get; } = new Dictionary<Guid, Func<Timeline>>();

        public Dictionary<Guid, Func<Activity>> ActivityFactories { get; } = new Dictionary<Guid, Func<Activity>>();

        public void RegisterTimeline(TimelineType timelineType)
        {
            // Registering the same Guid again replaces the earlier type without error.
            TimelineTypes[timelineType.Guid] = timelineType;
            _output.WriteLine($"  timeline type {timelineType.Guid} \"{timelineType.GetDefaultDisplayName()}\", multiple instances: {timelineType.AllowMultipleInstances}");
        }

        public void RegisterTimelineFactory(Guid timelineTypeGuid, Func<Timeline> createTimeline)
        {
            TimelineFactories[timelineTypeGuid] = createTimeline;
            // The factory runs once here just to print the type it makes, so its side effects
            // happen at registration.
            _output.WriteLine($"  timeline factory {timelineTypeGuid}: {createTimeline().GetType()}");
        }

        public void RegisterTimelineEntityFactory(Guid timelineTypeGuid, Func<Activity> createActivity)
        {
            ActivityFactories[timelineTypeGuid] = createActivity;
            // As above, the activity factory runs once at registration.
            _output.WriteLine($"  timeline entity factory {timelineTypeGuid}: {createActivity().GetType()}");
        }

        /// <summary>
        /// An activity from the factory its timeline type registered, anything else new.
        /// </summary>
        public T Create<T>(Timeline timeline) where T : class
        {
            // Only a request for exactly Activity uses the factory; a subtype is made by Activator
            // like any other type.
            if (typeof(T) == typeof(Activity) && ActivityFactories.TryGetValue(timeline.TimelineType.Guid, out var createActivity))
                return (T)(object)createActivity();
            // Needs a public parameterless constructor, or Activator throws
            // MissingMethodException.
            return Activator.CreateInstance<T>();
        }
    }
}
