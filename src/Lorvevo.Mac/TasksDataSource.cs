/*
 * Feeds a collection view one row per transfer group, building a fresh TaskRow for each requested
 * index and keeping every row it builds so it can refresh or detach them later. SetData must run
 * before the view asks for items, because GetItem indexes the stored list directly, while the item
 * count treats a missing list as zero. Expand and close requests from rows are relayed through
 * this object's own events, so listeners subscribe once here rather than on each row. SoftRefresh
 * pushes new group data into existing rows by task id without rebuilding them, and UnHookEvents
 * detaches all rows and forgets them.
 */
using AppKit;
using Foundation;

using Lorvevo.Mac.CustomViews;
using Lorvevo.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvevo.Mac
{
    /// <summary>
    /// TasksDataSource
    /// </summary>
    public class TasksDataSource : NSCollectionViewDataSource
    {
        // TasksDataSource variables
        List<TransferGroup> _transferGroups;

        // TasksDataSource events
        public event EventHandler<TransferGroup> ExpandedFolder;
        public event EventHandler<TransferGroup> ClosedFolder;

        /// <summary>
        /// Every row GetItem has built, in build order; SoftRefresh and UnHookEvents walk this
        /// list, and only UnHookEvents empties it.
        /// </summary>
        private readonly List<TaskRow> createdTasks = new List<TaskRow>();

        private UserPreferences _userPrefs;

        /// <summary>
        /// Handed to each row to pick the view-files link caption; it changes only through SetData.
        /// </summary>
        private bool _expanded;

        /// <summary>
        /// TasksDataSource
        /// </summary>
        /// <param name="userPrefs"></param>
        public TasksDataSource (UserPreferences userPrefs)
        {
            _userPrefs = userPrefs;
        }

        /// <summary>
        /// ShowingLastCompletedTask
        /// </summary>
        /// <returns></returns>
        public bool ShowingLastCompletedTask()
        {
            // True only when exactly one group is listed and its status is Finished; a null or
            // empty list gives false.
            return (_transferGroups != null && _transferGroups.Count == 1 && _transferGroups[0].Status == (int)TransferTaskStatus.Finished);
        }

        /// <summary>
        /// SetData
        /// </summary>
        /// <param name="transferGroups"></param>
        /// <param name="expanded"></param>
        public void SetData(List<TransferGroup> transferGroups, bool expanded)
        {
            _transferGroups = transferGroups;
            _expanded = expanded;
        }

        /// <summary>
        /// GetTasks
        /// </summary>
        /// <returns></returns>
        public List<TransferGroup> GetTasks()
        {
            return _transferGroups;
        }

        /// <summary>
        /// GetItem
        /// </summary>
        /// <param name="collectionView"></param>
        /// <param name="indexPath"></param>
        /// <returns></returns>
        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            // Flags the final index so that row skips its bottom separator line; with 3 groups,
            // only index 2 is last.
            bool last = (int)indexPath.Item == _transferGroups.Count - 1;
            TaskRow taskRow = new TaskRow(_transferGroups[(int)indexPath.Item], _expanded, collectionView.Frame.Width,_userPrefs, last);
            taskRow.ClosedFolder += View_ClosedFolder;
            taskRow.ExpandedFolder += View_ExpandedFolder;
            createdTasks.Add(taskRow);

            return taskRow;
        }

        /// <summary>
        /// UnHookEvents
        /// </summary>
        public void UnHookEvents()
        {
            foreach (TaskRow view in createdTasks)
            {
                view.UnHookEvents();
                view.ClosedFolder -= View_ClosedFolder;
                view.ExpandedFolder -= View_ExpandedFolder;
            }
            createdTasks.Clear();
        }

        /// <summary>
        /// View_ExpandedFolder
        /// </summary>
        /// <param name="tg"></param>
        private void View_ExpandedFolder(object sender, TransferGroup tg)
        {
            ExpandedFolder?.Invoke(sender, tg);
        }

        /// <summary>
        /// View_ClosedFolder
        /// </summary>
        /// <param name="tg"></param>
        private void View_ClosedFolder(object sender, TransferGroup tg)
        {
            ClosedFolder?.Invoke(sender, tg);
        }

        /// <summary>
        /// GetNumberofItems
        /// </summary>
        /// <param name="collectionView"></param>
        /// <param name="section"></param>
        /// <returns></returns>
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            return _transferGroups?.Count ?? 0;
        }

        /// <summary>
        /// SoftRefresh
        /// </summary>
        public void SoftRefresh()
        {
            foreach (TaskRow createdTask in createdTasks)
            {
                int taskId = createdTask.GetTaskId();
                // Rows report -1 when they hold no group, and ids of zero or below are skipped, so
                // only rows bound to a real task are matched.
                if (taskId > 0)
                {
                    // A row whose task is missing from the current list keeps its old group and
                    // display unchanged.
                    TransferGroup matchingTransferGroup = _transferGroups.FirstOrDefault(x => x.TaskId == taskId);
                    if (matchingTransferGroup != null)
                        createdTask.SoftRefresh(matchingTransferGroup, _expanded);
                }
            }
        }
    }
}
