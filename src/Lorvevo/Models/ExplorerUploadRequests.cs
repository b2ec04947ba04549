namespace Lorvevo.Models
{
    /// <summary>
    /// A file or folder the user asked to upload from the file manager.
    /// </summary>
    public class ExplorerUploadRequests
    {
        public string Path { get; set; }

        public bool IsFolder { get; set; }
    }
}
