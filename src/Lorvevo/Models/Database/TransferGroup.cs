/*
 * A queue row for one transfer task: it carries the task's id, kind and name with its status, file
 * counts and progress, and the values that change while a transfer runs raise change notifications
 * through BindableBase.SetProperty, so a bound view follows them.
 */
namespace Lorvevo.Models.Database
{
    /// <summary>
    /// A transfer task as shown in the queue, with its file counts.
    /// </summary>
    public class TransferGroup : BindableBase
    {
        private int _status;
        private int _totalFiles;
        private int _currentFileTransferring;
        private int _progress;
        private string _percentage;
        private bool _isAnalysing;

        /// <summary>
        /// The Id of the TransferTask this row shows.
        /// </summary>
        public int TaskId { get; set; }

        /// <summary>A TransferType value.</summary>
        public int TransferType { get; set; }

        public bool Auto { get; set; }

        public string FolderName { get; set; }

        public string TaskName { get; set; }

        /// <summary>A TransferTaskStatus value.</summary>
        public int Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public int TotalFiles
        {
            get => _totalFiles;
            set => SetProperty(ref _totalFiles, value);
        }

        /// <summary>Number of files transferred.</summary>
        public int CurrentFileTransferring
        {
            get => _currentFileTransferring;
            set => SetProperty(ref _currentFileTransferring, value);
        }

        /// <summary>
        /// ErrorFiles and WaitingFiles are plain properties that raise no change notification,
        /// unlike Status or Progress, so setting them alone does not notify a bound view.
        /// </summary>
        public int ErrorFiles { get; set; }

        public int WaitingFiles { get; set; }

        /// <summary>0..1000.</summary>
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string Percentage
        {
            get => _percentage;
            set => SetProperty(ref _percentage, value);
        }

        public bool IsAnalysing
        {
            get => _isAnalysing;
            set => SetProperty(ref _isAnalysing, value);
        }
    }
}
