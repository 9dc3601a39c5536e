using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Autofac;
using ClientPlugins.Timelines.Zoom;
using ClientPlugins.Timelines.Zoom.Authentication;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests.Plugins
{
    public class ZoomTests
    {
        private static readonly Guid Zoom = ZoomConstants.Guid;

        [Fact]
        public void The_Zoom_plugin_registers_its_timeline_type_source_type_day_view_loader_and_fetcher()
        {
            var host = PluginRegistrationTests.Load("ClientPlugins.Timelines.Zoom.dll");

            Assert.True(host.TimelineTypes.TimelineTypes[Zoom].AllowMultipleInstances);
            var timeline = Assert.IsType<ZoomTimeline>(host.TimelineTypes.TimelineFactories[Zoom]());
            // The factory's timeline shares the registered type instance instead of holding a
            // copy.
            Assert.Same(host.TimelineTypes.TimelineTypes[Zoom], timeline.TimelineType);
            Assert.IsType<SingleGroupActivity>(host.TimelineTypes.Create<Activity>(timeline));
            var sourceType = host.SourceTypes.SourceTypes[Zoom];
            Assert.Equal(("Images/zoom.png", WebTopics.HelpAddZoomTimeline), (sourceType.Icon32Path, sourceType.HelpTopic));
            Assert.IsType<ZoomDayViewLoader>(host.SourceTypes.DayViewLoaders[Zoom]);
            Assert.IsType<ZoomActivityFetcher>(host.SourceTypes.ActivityFetchers[Zoom]);
            // The credentials resolve to one shared instance.
            Assert.Same(host.Container.Resolve<ZoomCredentials>(), host.Container.Resolve<ZoomCredentials>());
        }

        [Fact]
        public void The_token_expiry_reads_back_as_written_under_another_culture()
        {
            var host = PluginRegistrationTests.Load("ClientPlugins.Timelines.Zoom.dll");
            var timeline = (ZoomTimeline)host.TimelineTypes.TimelineFactories[Zoom]();
            var credentials = host.Container.Resolve<ZoomCredentials>();
            // The expiry is a UTC value and must come back with the same kind.
            var expiry = new DateTime(2024, 1, 2, 15, 30, 0, DateTimeKind.Utc);
            var culture = CultureInfo.CurrentCulture;
            // en-GB reads day before month, so the invariant "01/02/2024 15:30:00" would come back
            // as 1 February if it were parsed with the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                // As ZoomHttpClient writes it after a refresh, and as the wizard writes it.
                foreach (var written in new[] { expiry.ToString(CultureInfo.InvariantCulture), expiry.ToString("s", CultureInfo.InvariantCulture) })
                {
                    timeline.ValidUntilUtc = written;
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                    // Both the value and its Utc kind must survive the round trip.
                    Assert.Equal((expiry, DateTimeKind.Utc), (credentials.ValidUntilUtc, credentials.ValidUntilUtc.Kind));
                }
            }
            finally
            {
                // The culture is restored so that the tests that follow run under the one they
                // started with.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void The_day_view_loader_reports_the_error_of_a_timeline_of_another_type_for_that_timeline()
        {
            var host = PluginRegistrationTests.Load("ClientPlugins.Timelines.Zoom.dll");
            // The timeline belongs to an unrelated type, so the Zoom loader cannot treat it as a
            // ZoomTimeline.
            var other = new Timeline(new TimelineType(null, Guid.NewGuid(), () => "Other"), "Other", "Other", t => "Other");
            var loaded = new ManualResetEventSlim();
            Dictionary<Timeline, DayViewLoadResult> results = null;
            Exception error = null;

            // Loading is asynchronous, and the callback signals when it is done.
            host.SourceTypes.DayViewLoaders[Zoom].BeginLoad(new Dictionary<Timeline, object> { { other, 0L } }, DateTime.Today, DateTime.Today.AddDays(1),
                (r, e) =>
                {
                    (results, error) = (r, e);
                    loaded.Set();
                });

            Assert.True(loaded.Wait(TimeSpan.FromSeconds(10)));
            // The error is handed to the callback rather than thrown, and the timeline's entry in
            // the results is null.
            Assert.IsType<InvalidCastException>(error);
            Assert.Null(results[other]);
        }
    }
}
