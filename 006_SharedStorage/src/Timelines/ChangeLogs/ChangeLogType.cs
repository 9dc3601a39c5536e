/*
 * Distinguishes the four kinds of change log that timelines use.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeLogType { Public, Private, Merge, Undo }
}
