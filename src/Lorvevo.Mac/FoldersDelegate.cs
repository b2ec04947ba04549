/*
 * Collection-view delegate that adds nothing to the base delegate.
 */
using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
    public class FoldersDelegate : NSCollectionViewDelegate
    {
        public FoldersDelegate()
        {
        }
    }
}
