using System;
using System.Collections.Generic;
using Lorvevo.Models.Rest;

namespace Lorvevo.Models
{
    /// <summary>
    /// What the album and folder cells of the album picker share.
    /// </summary>
    public abstract class PickerColumn : BindableBase
    {
        private bool _isSelected;

        protected PickerColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime publicationDate, string coverUri, bool isSelected, bool isAddButton, bool shared)
        {
            Label = label;
            Id = id;
            AccessRules = accessRules;
            SortingKey = sortingKey;
            SortingType = sortingType;
            PublicationDate = publicationDate;
            CoverUri = coverUri;
            _isSelected = isSelected;
            IsAddButton = isAddButton;
            Shared = shared;
        }

        public string Label { get; }

        public string Id { get; }

        public AccessRules AccessRules { get; }

        public string SortingKey { get; }

        public string SortingType { get; }

        public DateTime PublicationDate { get; }

        public string CoverUri { get; }

        public bool IsAddButton { get; }

        public bool Shared { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    /// <summary>
    /// One album cell of the album picker.
    /// </summary>
    public class AlbumColumn : PickerColumn
    {
        public AlbumColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime publicationDate, string coverUri, string soundId, bool isSelected, bool isAddButton, bool shared)
            : base(label, id, accessRules, sortingKey, sortingType, publicationDate, coverUri, isSelected, isAddButton, shared)
        {
            SoundId = soundId;
        }

        public string SoundId { get; }
    }

    /// <summary>
    /// One folder cell of the album picker.
    /// </summary>
    public class FolderColumn : PickerColumn
    {
        public FolderColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime publicationDate, string coverUri, bool isSelected, bool isAddButton, bool shared)
            : base(label, id, accessRules, sortingKey, sortingType, publicationDate, coverUri, isSelected, isAddButton, shared)
        {
        }
    }

    /// <summary>
    /// A row of up to three album cells.
    /// </summary>
    public class AlbumRow
    {
        public List<AlbumColumn> Columns { get; } = new List<AlbumColumn>();

        public AlbumColumn First => Columns.Count > 0 ? Columns[0] : null;

        public AlbumColumn Second => Columns.Count > 1 ? Columns[1] : null;

        public AlbumColumn Third => Columns.Count > 2 ? Columns[2] : null;
    }

    /// <summary>
    /// A row of folder cells.
    /// </summary>
    public class FolderRow
    {
        public List<FolderColumn> Columns { get; } = new List<FolderColumn>();

        public FolderColumn First => Columns.Count > 0 ? Columns[0] : null;

        public FolderColumn Second => Columns.Count > 1 ? Columns[1] : null;

        public FolderColumn Third => Columns.Count > 2 ? Columns[2] : null;

        public FolderColumn Fourth => Columns.Count > 3 ? Columns[3] : null;
    }

    /// <summary>
    /// A remote folder on the picker's breadcrumb, with the rows loaded for it.
    /// </summary>
    public class NavigationFolder
    {
        public NavigationFolder(string label, string id)
        {
            Label = label;
            Id = id;
        }

        public string Label { get; }

        /// <summary>Remote folder id, empty for the root of the space.</summary>
        public string Id { get; }

        public List<AlbumRow> AlbumRows { get; set; }

        public List<FolderRow> FolderRows { get; set; }
    }
}
