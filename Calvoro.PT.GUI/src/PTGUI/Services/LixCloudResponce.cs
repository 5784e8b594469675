namespace PTGUI.Services
{
    /// <summary>
    /// A reply of the cloud download function: a link (UrlResponce), a choice of platforms
    /// (SelectorResponce) or an error (LixCloudErrorResponce).
    /// </summary>
    public abstract class LixCloudResponce
    {
    }
}
