using System.Net;

namespace PTGUI.Services
{
    /// <summary>
    /// A failed request: the error message and the HTTP status (500 when there was no reply).
    /// </summary>
    public class LixCloudErrorResponce : LixCloudResponce
    {
        public string Message { get; }

        public HttpStatusCode StatusCode { get; }

        public LixCloudErrorResponce(string message, HttpStatusCode status)
        {
            Message = message;
            StatusCode = status;
        }
    }
}
