using System;

// Stand-in for the client application's plug-in API: a source of timelines as the client offers it
// when a timeline is added.
namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        private readonly Func<string> _getDisplayName;
        private Func<string> _getDescription;

        public SourceType(Guid guid, Func<string> getDisplayName, int order)
        {
            Guid = guid;
            _getDisplayName = getDisplayName;
            Order = order;
        }

        public Guid Guid { get; }

        public int Order { get; }

        public string DisplayName => _getDisplayName();

        public string Description => _getDescription?.Invoke();

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            _getDescription = getDescription;
            return this;
        }
    }
}
