// Stand-in for AppKit of .NET for macOS, which cannot be had here: the collection view. ReloadData asks
// the data source for its sections, items and section headers and the flow-layout delegate (or the
// flow layout) for their sizes and spacing, as AppKit does, and places the views in rows, top down.
// A newly set data source is asked at the next layout pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>
    /// Items are placed all at once, on the first layout after a data source is set or when
    /// ReloadData is called. They are put in left-aligned rows with no section insets, and nothing
    /// scrolls.
    /// </summary>
    public interface INSCollectionViewDataSource : INativeObject, IDisposable
    {
    }

    public interface INSCollectionViewDelegate : INativeObject, IDisposable
    {
    }

    public abstract class NSCollectionViewDataSource : NSObject, INSCollectionViewDataSource
    {
        protected NSCollectionViewDataSource()
        {
        }

        public abstract nint GetNumberofItems(NSCollectionView collectionView, nint section);

        public abstract NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath);

        public virtual nint GetNumberOfSections(NSCollectionView collectionView) => 1;

        public virtual NSView GetView(NSCollectionView collectionView, NSString kind, NSIndexPath indexPath) => null;
    }

    public class NSCollectionViewDelegate : NSObject, INSCollectionViewDelegate
    {
    }

    /// <summary>What a method leaves to the layout, the base methods take from the flow layout.</summary>
    public class NSCollectionViewDelegateFlowLayout : NSCollectionViewDelegate
    {
        public virtual CGSize SizeForItem(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, NSIndexPath indexPath) =>
            (collectionViewLayout as NSCollectionViewFlowLayout)?.ItemSize ?? CGSize.Empty;

        public virtual CGSize ReferenceSizeForHeader(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section) =>
            (collectionViewLayout as NSCollectionViewFlowLayout)?.HeaderReferenceSize ?? CGSize.Empty;

        public virtual NFloat MinimumInteritemSpacingForSection(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section) =>
            (collectionViewLayout as NSCollectionViewFlowLayout)?.MinimumInteritemSpacing ?? 0;

        public virtual NFloat MinimumLineSpacing(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section) =>
            (collectionViewLayout as NSCollectionViewFlowLayout)?.MinimumLineSpacing ?? 0;
    }

    public class NSCollectionViewLayout : NSObject
    {
    }

    public class NSCollectionViewFlowLayout : NSCollectionViewLayout
    {
        public virtual CGSize ItemSize { get; set; } = new CGSize(50, 50);

        public virtual NFloat MinimumInteritemSpacing { get; set; } = 10;

        public virtual NFloat MinimumLineSpacing { get; set; } = 10;

        public virtual CGSize HeaderReferenceSize { get; set; }
    }

    public class NSCollectionViewItem : NSViewController
    {
        public NSCollectionViewItem()
        {
        }
    }

    public class NSCollectionView : NSView
    {
        private readonly Dictionary<string, Type> _supplementaryClasses = new Dictionary<string, Type>();
        private readonly List<(NSIndexPath Path, NSCollectionViewItem Item)> _items = new List<(NSIndexPath, NSCollectionViewItem)>();
        private readonly List<NSView> _supplementaryViews = new List<NSView>();
        private CGRect _supplementaryFrame;
        private INSCollectionViewDataSource _dataSource;
        private bool _needsReload;

        public NSCollectionView(NSCoder coder) : base(coder)
        {
        }

        /// <summary>A new data source is asked for its items at the next layout, as AppKit does.</summary>
        public virtual INSCollectionViewDataSource DataSource
        {
            get => _dataSource;
            set
            {
                _dataSource = value;
                _needsReload = true;
                NeedsLayout = true;
            }
        }

        public virtual INSCollectionViewDelegate Delegate { get; set; }

        public virtual NSCollectionViewLayout CollectionViewLayout { get; set; }

        /// <summary>
        /// Gives every item placed by the last reload, whether or not it is in view, where AppKit
        /// gives only the items on screen.
        /// </summary>
        public virtual NSCollectionViewItem[] VisibleItems => _items.Select(i => i.Item).ToArray();

        public virtual NSSet<NSIndexPath> IndexPathsForVisibleItems => new NSSet<NSIndexPath>(_items.Select(i => i.Path).ToArray());

        /// <summary>
        /// Ignores its arguments, unlike AppKit, which records the class used to make items for
        /// that identifier.
        /// </summary>
        public void RegisterClassForItem(Type itemClass, string identifier)
        {
        }

        public void RegisterClassForSupplementaryView(Type viewClass, NSString kind, string identifier) => _supplementaryClasses[kind + "/" + identifier] = viewClass;

        public virtual NSView MakeSupplementaryView(NSString elementKind, string identifier, NSIndexPath indexPath) =>
            NibLoader.CreateView(_supplementaryClasses[elementKind + "/" + identifier], _supplementaryFrame);

        public override void Layout()
        {
            base.Layout();
            if (_needsReload)
            {
                ReloadData();
            }
        }

        public virtual void ReloadData()
        {
            _needsReload = false;
            foreach (var view in _items.Select(i => i.Item.View).Concat(_supplementaryViews))
            {
                view?.RemoveFromSuperview();
            }
            _items.Clear();
            _supplementaryViews.Clear();
            if (DataSource is not NSCollectionViewDataSource source)
            {
                return;
            }
            var layout = CollectionViewLayout;
            var sizes = Delegate as NSCollectionViewDelegateFlowLayout ?? new NSCollectionViewDelegateFlowLayout();
            NFloat y = 0;
            var sections = source.GetNumberOfSections(this);
            for (nint section = 0; section < sections; section++)
            {
                var header = sizes.ReferenceSizeForHeader(this, layout, section);
                if (header.Height > 0)
                {
                    _supplementaryFrame = new CGRect(0, y, header.Width > 0 ? header.Width : Bounds.Width, header.Height);
                    var view = source.GetView(this, NSCollectionElementKind.SectionHeader, NSIndexPath.FromItemSection(0, section));
                    if (view != null)
                    {
                        view.Frame = _supplementaryFrame;
                        AddSubview(view);
                        _supplementaryViews.Add(view);
                    }
                    y += header.Height;
                }
                var interitem = sizes.MinimumInteritemSpacingForSection(this, layout, section);
                var line = sizes.MinimumLineSpacing(this, layout, section);
                NFloat x = 0;
                NFloat rowHeight = 0;
                var count = source.GetNumberofItems(this, section);
                for (nint index = 0; index < count; index++)
                {
                    var path = NSIndexPath.FromItemSection(index, section);
                    var item = source.GetItem(this, path);
                    var size = layout == null && Delegate == null ? item.View.Frame.Size : sizes.SizeForItem(this, layout, path);
                    // Items in a row keep exactly the minimum spacing from the left edge, where
                    // AppKit's flow layout spreads a row's spare width between its items.
                    if (x > 0 && x + size.Width > Bounds.Width)
                    {
                        x = 0;
                        y += rowHeight + line;
                        rowHeight = 0;
                    }
                    item.View.Frame = new CGRect(x, y, size.Width, size.Height);
                    AddSubview(item.View);
                    _items.Add((path, item));
                    x += size.Width + interitem;
                    rowHeight = NFloat.Max(rowHeight, size.Height);
                }
                y += rowHeight;
            }
        }

        /// <summary>
        /// Does nothing, unlike AppKit, which scrolls the enclosing scroll view to show the items.
        /// </summary>
        public virtual void ScrollToItems(NSSet<NSIndexPath> indexPaths, NSCollectionViewScrollPosition scrollPosition)
        {
        }
    }
}
