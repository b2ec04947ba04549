/*
 * Answers a flow layout's size questions for a list with a waiting section and an error section.
 * SetData must run before layout, because SizeForItem reads both lists. Headers are 43 points tall
 * and rows 56, or 159 when the file's error is expanded, all at full view width, with zero spacing
 * so rows sit flush.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac;

public class TransfersLayoutDelegate : NSCollectionViewDelegateFlowLayout
{
	public List<FileToTransfer> WaitingList { get; private set; }
	public List<FileToTransfer> ErrorList { get; private set; }
    
    public override CGSize ReferenceSizeForHeader(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
    {
        return new CGSize(collectionView.Bounds.Width, 43);
	}

    public override CGSize SizeForItem(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, NSIndexPath indexPath)
    {
		// An empty waiting list sends section 0 to the error list: with no waiting files, section
		// 0 item 2 reads ErrorList[2].
		var file = (indexPath.Section == 0 && this.WaitingList.Count > 0) ? this.WaitingList[(int)indexPath.Item] : this.ErrorList[(int)indexPath.Item];
		return file.ExpandedError ? new CGSize(collectionView.Bounds.Width, 159) : new CGSize(collectionView.Bounds.Width, 56);
    }

	public override nfloat MinimumInteritemSpacingForSection(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
	{
        return 0;
	}

	public override nfloat MinimumLineSpacing (NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
	{
        return 0;
	}

    public void SetData(List<FileToTransfer> waitingList, List<FileToTransfer> errorList)
    {
		this.WaitingList = waitingList;
		this.ErrorList = errorList;
    }
}
