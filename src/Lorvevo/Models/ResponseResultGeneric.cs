using System.Net;

namespace Lorvevo.Models
{
    /// <summary>
    /// Result of a call to the Lorvevo web service.
    /// </summary>
    public class ResponseResultGeneric<T>
    {
        public T Result { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public bool ShowToUser { get; set; }

        public int ErrorCode { get; set; }
    }
}
