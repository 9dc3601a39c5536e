using Finkit.ManicTime.Plugins.Groups;

// Stand-in for the client application's plug-in API: an activity of a timeline whose activities
// each belong to one group.
namespace Finkit.ManicTime.Plugins.Activities
{
    public class SingleGroupActivity : Activity
    {
        public SingleGroupActivity(Group group)
        {
            Group = group;
        }
    }
}
