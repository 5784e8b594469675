namespace PTGUI.Services
{
    /// <summary>
    /// The link to the software file, from the "url" property of the reply.
    /// </summary>
    public class UrlResponce : LixCloudResponce
    {
        public string Url { get; set; }
    }
}
