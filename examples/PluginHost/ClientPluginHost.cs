using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.ServerCommunication;

namespace PluginHost
{
    /// <summary>
    /// The client's container with what it hands to plug-ins; a plug-in assembly is loaded by
    /// building each of its classes marked [Plugin] with the services its constructor asks for.
    /// </summary>
    public class ClientPluginHost
    {
        private readonly TextWriter _output;

        public ClientPluginHost(TextWriter output)
        {
            _output = output;
            TimelineTypes = new TimelineTypeRegistry(output);
            SourceTypes = new SourceTypeRegistry(output);

            // The container refers to itself. The lambda reads this variable when IContainer is
            // resolved, which is after the assignment below.
            IContainer container = null;
            var builder = new ContainerBuilder();
            // ExternallyOwned keeps the container from tracking itself for disposal.
            builder.Register(c => container).As<IContainer>().SingleInstance().ExternallyOwned();
            builder.RegisterType<AutofacContainerServiceLocator>().As<IServiceLocator>().SingleInstance();
            builder.RegisterType<AutofacServiceRegistry>().As<IServiceRegistry>().SingleInstance();
            builder.RegisterType<AutofacObjectBuilder>().As<IObjectBuilder>().SingleInstance();
            // One instance answers both interfaces, so timeline types and activity factories end
            // up in the same registry.
            builder.RegisterInstance(TimelineTypes).As<ITimelineTypeRegistry, ITimelineEntityFactory>();
            builder.RegisterInstance(SourceTypes).As<ISourceTypeRegistry>();
            builder.RegisterType<Translator>().As<ITranslator>().SingleInstance();
            builder.RegisterInstance(new GlobalAppSettings(new MemorySettingsSource(null)));
            builder.RegisterType<TimelinesMessageClient>().SingleInstance();
            builder.RegisterModule<ClientStorageServerCommunicationModule>();
            Container = container = builder.Build();
        }

        public IContainer Container { get; }

        public TimelineTypeRegistry TimelineTypes { get; }

        public SourceTypeRegistry SourceTypes { get; }

        /// <summary>
        /// Types whose base can't be loaded here (WPF views off Windows) are passed over.
        /// </summary>
        public void Load(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as null entries in e.Types.
                types = e.Types.Where(t => t != null).ToArray();
            }

            // All [Plugin] classes of one assembly share this context.
            var context = new PluginContext(new PluginSpec(assembly.GetName().Name));
            foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute))))
            {
                _output.WriteLine($"[Plugin] {type}");
                // Taken before the plug-in is built, so the loop below prints only the
                // registrations added meanwhile.
                var registrations = Container.ComponentRegistry.Registrations.ToList();
                // The plug-in type and its context are registered in a child scope only, so they
                // can't be resolved from the root. Resolving the type is what loads the plug-in.
                Container.BeginLifetimeScope(b =>
                {
                    b.RegisterInstance(context);
                    b.RegisterType(type).ExternallyOwned();
                }).Resolve(type);
                foreach (var registration in Container.ComponentRegistry.Registrations.Except(registrations))
                    _output.WriteLine($"  service {string.Join(", ", registration.Services)}: {registration.Activator.LimitType}");
            }
        }

        /// <summary>
        /// What the client does with a timeline of each source that registered an activity fetcher,
        /// stored with the given access token valid for an hour: it fetches the last three days'
        /// activities, then loads today in the day view.
        /// </summary>
        public void ReadTimelines(string accessToken)
        {
            var dayStartShift = Container.Resolve<GlobalAppSettings>().GetSnapshot().GetDayStartShiftAsTimeSpan();
            // This is the day number since 1 January 0001, counted from the shifted day start.
            // With a 4-hour shift, 02:00 still belongs to the previous day.
            var today = (int)(DateTime.Now.Subtract(dayStartShift).Ticks / TimeSpan.TicksPerDay);
            foreach (var guid in SourceTypes.ActivityFetchers.Keys)
            {
                // The source type's Guid must also have a timeline factory, or this throws
                // KeyNotFoundException.
                var timeline = TimelineTypes.TimelineFactories[guid]();
                timeline.Properties["AccessToken"] = accessToken;
                // "s" gives a sortable timestamp without offset, here in UTC.
                timeline.Properties["ValidUntilUtc"] = DateTime.UtcNow.AddHours(1).ToString("s", CultureInfo.InvariantCulture);

                _output.WriteLine($"Activities of \"{timeline.DisplayName}\", the last three days:");
                try
                {
                    // today - 2 through today are the three days.
                    foreach (var activity in SourceTypes.ActivityFetchers[guid].Enumerate(timeline, today - 2, today, null, false))
                        _output.WriteLine($"  {activity.StartTime:g}-{activity.EndTime:t} {activity.DisplayName} ({activity.Group?.DisplayName})");
                }
                catch (Exception e)
                {
                    _output.WriteLine($"  error: {e.GetBaseException().Message}");
                }

                // Sources without a day-view loader stop after the fetch.
                if (!SourceTypes.DayViewLoaders.TryGetValue(guid, out var dayViewLoader))
                    continue;
                _output.WriteLine($"Day view of \"{timeline.DisplayName}\", today:");
                // BeginLoad reports through the callback. The wait has no timeout, so a loader
                // that never calls back blocks here.
                var loaded = new ManualResetEventSlim();
                dayViewLoader.BeginLoad(new Dictionary<Timeline, object> { { timeline, timeline.Timestamp } },
                    WindowsDayStartShiftHelper.AsStartDateTime(today, dayStartShift), WindowsDayStartShiftHelper.AsStartDateTime(today + 1, dayStartShift),
                    (results, error) =>
                    {
                        // Null results are skipped, and the error is printed after any activities.
                        foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
                            _output.WriteLine($"  {activity.StartTime:t}-{activity.EndTime:t} {activity.DisplayName}");
                        if (error != null)
                            _output.WriteLine($"  error: {error.GetBaseException().Message}");
                        // Set on both success and error so that the Wait below returns.
                        loaded.Set();
                    });
                loaded.Wait();
            }
        }
    }
}
