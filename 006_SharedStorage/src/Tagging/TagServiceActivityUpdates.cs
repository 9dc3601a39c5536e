/*
 * Holds the tag activities to save and the activity ids to delete, as read-only arrays set once in
 * the constructor.
 */
namespace Shared.Storage.Tagging;
public class TagServiceActivityUpdates
{
    public TagActivityToSave[] ActivitiesToSave { get; }
    public int[] ActivitiesToDelete { get; }
    public TagServiceActivityUpdates(TagActivityToSave[] activitiesToSave, int[] activitiesToDelete)
    {
        ActivitiesToSave = activitiesToSave;
        ActivitiesToDelete = activitiesToDelete;
    }
}
