/*
 * Change kinds stored as a byte and numbered from one, so zero matches no named kind.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType : byte { Create = 1, Update = 2, Delete = 3 }
}
