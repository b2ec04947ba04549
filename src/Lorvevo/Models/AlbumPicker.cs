using System;
using System.Collections.Generic;
using Lorvevo.Models.Rest;

namespace Lorvevo.Models
{
    /// <summary>
    /// What the album and folder cells of the album picker share. Of the album's details that the screens
    /// pass to the cells' constructors, only those the screens read back are kept.
    /// </summary>
    public abstract class PickerColumn : BindableBase
    {
        private bool _isSelected;

        protected PickerColumn(string label, string id, string coverUri, bool isSelected, bool isAddButton)
        {
            Label = label;
            Id = id;
            CoverUri = coverUri;
            _isSelected = isSelected;
            IsAddButton = isAddButton;
        }

        public string Label { get; }

        public string Id { get; }

        public string CoverUri { get; }

        public bool IsAddButton { get; }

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
            : base(label, id, coverUri, isSelected, isAddButton)
        {
        }
    }

    /// <summary>
    /// One folder cell of the album picker.
    /// </summary>
    public class FolderColumn : PickerColumn
    {
        public FolderColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime publicationDate, string coverUri, bool isSelected, bool isAddButton, bool shared)
            : base(label, id, coverUri, isSelected, isAddButton)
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
