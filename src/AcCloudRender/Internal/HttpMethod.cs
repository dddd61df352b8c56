namespace Autodesk.AutoCAD.Internal
{
    // HTTP methods of the web service requests
    public enum HttpMethod
    {
        /// <summary>
        /// The upper-cased name is the request method, e.g. Delete gives DELETE.
        /// </summary>
        Get,
        Post,
        Put,
        Delete
    }
}
