using System;
using System.Net;

namespace Autodesk.AutoCAD.WebServices
{
    // Thrown when a web service answers with a status other than the expected one
    public class HttpWebRequestException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// The message carries the numeric code, e.g. a 404 gives "answered 404 (...)" with its
        /// description.
        /// </summary>
        public HttpWebRequestException(HttpWebResponse response)
            : base(String.Format("The web service answered {0} ({1}).", (int)response.StatusCode, response.StatusDescription))
        {
            StatusCode = response.StatusCode;
        }
    }
}
