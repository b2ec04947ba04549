/*
 * Lets a screen report unsaved settings edits and save them asynchronously.
 */
using System.Threading.Tasks;

namespace Lorvevo.Mac
{
	public interface ISettingsChanger
	{
		bool HasChanges { get; }

		Task SaveChanges();
	}
}
