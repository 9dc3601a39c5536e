/*
 * Stores tag combination lists. Callers can read all of them, read one by integer id, save one and
 * get the saved list back, or delete one by id; each call is asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;

namespace ManicTime.Client.TagCombinations
{
	public interface ITagCombinationListDatabase
	{
		Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken);
		Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);
		Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken);
		Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);
	}
}
