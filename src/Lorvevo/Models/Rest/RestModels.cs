/*
 * Answer bodies of the web service: the three list answers each wrap a List of detail items
 * (folders, albums or files), UserInfo nests Avatars and AlbumDetail nests AccessRules and
 * AlbumCovers, so a field absent from the JSON leaves the matching property at its default (null,
 * 0 or false).
 */
using System.Collections.Generic;

namespace Lorvevo.Models.Rest
{
    /// <summary>
    /// Bodies of the Lorvevo web service answers, as LorvevoRestClient reads them (JSON, names case-insensitive).
    /// </summary>
    public class SubscriptionResponse
    {
        /// <summary>Disk space of the plan in MB (0 = unlimited).</summary>
        public long DiskSpace { get; set; }

        /// <summary>
        /// Limited is the enum's first member (0), so it is what the property holds unless the
        /// answer sets it.
        /// </summary>
        public StorageType StorageType { get; set; }
    }

    public class StorageResponse
    {
        /// <summary>Bytes stored in the user's space.</summary>
        public long TotalSpaceUsed { get; set; }
    }

    public enum StorageType
    {
        Limited,
        Unlimited
    }

    /// <summary>
    /// Label is the only sort key offered.
    /// </summary>
    public enum FoldersSorting
    {
        Label
    }

    public enum SortDirection
    {
        Asc,
        Desc
    }

    public class UserInfo
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public Avatars Avatars { get; set; }
    }

    public class Avatars
    {
        public string Default { get; set; }
    }

    public class FolderDetail
    {
        public string FolderId { get; set; }

        public string Label { get; set; }
    }

    public class FoldersResponse
    {
        /// <summary>
        /// Null unless the answer gives a list.
        /// </summary>
        public List<FolderDetail> List { get; set; }
    }

    public class AlbumDetail
    {
        /// <summary>
        /// Spelled Albumid; as names are read case-insensitively, any casing of albumid in the JSON
        /// fills it.
        /// </summary>
        public string Albumid { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Kept as the AccessRules type, which has no members of its own.
        /// </summary>
        public AccessRules AccessRules { get; set; }

        public string SortingKey { get; set; }

        public string SortingType { get; set; }

        /// <summary>Unix seconds.</summary>
        public long PublicationDate { get; set; }

        public AlbumCovers Covers { get; set; }

        public string SoundId { get; set; }

        public bool Shared { get; set; }
    }

    public class AlbumCovers
    {
        public string Medium { get; set; }
    }

    public class AlbumsResponse
    {
        public List<AlbumDetail> List { get; set; }
    }

    /// <summary>A file stored in an album.</summary>
    public class FileDetail
    {
        public string FileId { get; set; }

        public string FileName { get; set; }

        /// <summary>Bytes.</summary>
        public long Size { get; set; }

        /// <summary>md5, lower-case hex.</summary>
        public string Checksum { get; set; }
    }

    public class FilesResponse
    {
        public List<FileDetail> List { get; set; }
    }
}
