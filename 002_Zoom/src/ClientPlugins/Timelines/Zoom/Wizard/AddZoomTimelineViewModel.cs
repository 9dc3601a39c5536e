/*
 * Drives the single wizard page that creates or edits a Zoom timeline. TestConnection obtains
 * tokens through the web sign-in if none exist and requests today's meetings to check them,
 * recording success or the exception for the view. When the wizard moves on, CanMoveToNextPage
 * normalizes the interval and calls AddTimeline, which fills the timeline, runs a one-day import
 * and only then adds or updates it in the wizard state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.Zoom.Authentication;
using ClientPlugins.Timelines.Zoom.Properties;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.Zoom.Wizard
{
    public class AddZoomTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current.XmlConnector_NewConnector
                    : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double printed invariantly: 300 seconds becomes "300", but
                // 90.5 fails the int check in CanMoveToNextPage and is replaced by the default.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Throws InvalidCastException if the edited timeline is not a ZoomTimeline;
                // nothing here catches it.
                var zoomTimeline = (ZoomTimeline) State.EditedTimeline;
                // Stored tokens reach the shared credentials only when present, so a timeline
                // without a token leaves whatever _credentials already held.
                if (zoomTimeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(zoomTimeline);
                }
            }
        }

        /// <summary>
        /// async void: no caller can await it, so every failure must end in the catch below; after
        /// ConfigureAwait(false) the later setters may run on a thread-pool thread.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;

                // The web sign-in runs only without an access token; an existing token is tested
                // as is by the meeting request below, which covers the single day starting at
                // today's date.
                if (_credentials.AccessToken == null)
                {
                    // get token + refresh token via web
                    await _authentication.GetTokenFromCodeAsync().ConfigureAwait(false);
                }

                // check credentials
                await _zoomService.GetMeetings(Clock.Now().Date, Clock.Now().Date).ConfigureAwait(false);

                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                // Any failure is kept in Error, revealed through ConnectionStatusVisible and
                // logged; nothing is rethrown.
                Error = e;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Task.Run hands the work to a pool thread that blocks on Dispatcher.Invoke, so the
        /// property writes and AddTimeline run on the UI thread while the caller still gets a Task.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer text such as "abc" or "5000000000" (beyond int range) is
                // replaced by the default, so AddTimeline's int.Parse sees either the user's
                // integer or that default.
                if (string.IsNullOrEmpty(UpdateInterval))
                {
                    UpdateInterval = Resources.DefaultUpdateInterval;
                }
                else if (int.TryParse(UpdateInterval, out _) == false)
                {
                    UpdateInterval = Resources.DefaultUpdateInterval;
                }

                if (AddTimeline())
                {
                    return true;
                }

                // AddTimeline has already set Error, so revealing the status shows it and the
                // wizard stays on this page.
                ConnectionStatusVisible = true;
                return false;
            }));
        }

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                // Skip the notification when the value is unchanged; each bound property below
                // uses the same guard.
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (_isAuthSuccess == value)
                {
                    return;
                }

                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Creates new instance of timeline or edited existing one 
        /// </summary>
        private bool AddTimeline()
        {
            try
            {
                ZoomTimeline timeline;
                // A null EditedTimeline means create; the factory result is cast, so it has to be
                // a ZoomTimeline for this type name.
                if (State.EditedTimeline == null)
                {
                    timeline = (ZoomTimeline) _timelineFactory.Create(Resources.ZoomPlugin_ConnectorTypeName,
                        Resources.ZoomPlugin_ConnectorTypeName);
                    timeline.SourceTypeName = Resources.ZoomPlugin_ConnectorTypeName;
                }
                else
                {
                    timeline = (ZoomTimeline) State.EditedTimeline;
                }

                timeline.DisplayName =
                    !string.IsNullOrEmpty(Title) ? Title : Translation.Current.XmlConnector_NewConnector;
                // Falls back to the plugin-wide constant if empty; "300" yields a 300-second
                // interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? Constants.PluginDefaultUpdateIntervalSec
                    : int.Parse(UpdateInterval));
                timeline.Color = GetColor();

                timeline.AccessToken = _credentials.AccessToken;
                timeline.RefreshToken = _credentials.RefreshToken;
                // The "s" sortable format writes yyyy-MM-ddTHH:mm:ss invariantly with no offset,
                // so the UTC meaning lives only in the property name.
                timeline.ValidUntilUtc = _credentials.ValidUntilUtc.ToString("s", CultureInfo.InvariantCulture);
                timeline.SourceAddress = "";

                // Imports events from today's date to the next midnight with the configured
                // day-start shift; an exception here lands in the catch, so the timeline is
                // neither added nor updated.
                ZoomImporter.GetEvents(timeline,
                    () => _entityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                    () => _entityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline),
                    Clock.Now().Date, Clock.Now().Date.AddDays(1), _zoomService,
                    _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());

                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                IsAuthSuccess = false;
                Error = e;
            }

            return false;
        }

        /// <summary>
        /// An edited timeline keeps its color; a new one gets the RGB triple 140,140,205 converted
        /// by ColorHelper.
        /// </summary>
        private int GetColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ZoomTimeline) State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(140, 140, 205);
        }

        /// <summary>
        /// With no next page and IsLastPage true, CanMoveToNextPage is where the timeline is saved.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        public AddZoomTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            ZoomCredentials credentials, ZoomAuthentication authentication, ZoomService zoomService,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _entityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _zoomService = zoomService;
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current.XmlConnector_NewConnector;
            Title = Translation.Current.XmlConnector_NewConnector;
            UpdateInterval = Resources.DefaultUpdateInterval;
            HelpTopic = WebTopics.HelpAddZoomTimeline;

            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };

            // If the shared credentials already carry a token the check starts at once; being
            // async void, it continues after the constructor returns.
            if (credentials.AccessToken != null)
            {
                TestConnection();
            }
        }

        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _entityFactory;
        private readonly ZoomAuthentication _authentication;
        /// <summary>
        /// Shared token holder read by TestConnection and AddTimeline and, in OnViewLoaded, filled
        /// from an edited timeline.
        /// </summary>
        private readonly ZoomCredentials _credentials;
        private readonly ZoomService _zoomService;
        private readonly GlobalAppSettings _globalAppSettings;
        private string _updateInterval;
        private string _title;

        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
    }
}
