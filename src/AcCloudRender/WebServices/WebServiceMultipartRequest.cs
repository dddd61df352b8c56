using System;
using System.IO;
using System.Net;
using System.Text;

namespace Autodesk.AutoCAD.WebServices
{
    // Writes a multipart/form-data body into a web request
    public class WebServiceMultipartRequest
    {
        private HttpWebRequest mRequest;
        private string mBoundary;
        private Stream mStream;

        public WebServiceMultipartRequest(HttpWebRequest request)
        {
            mRequest = request;
            // A random boundary is unlikely to occur inside the file bytes.
            mBoundary = "----" + Guid.NewGuid().ToString("N");
        }

        // Set the content type and open the request stream
        public void BeginMultipartContent()
        {
            mRequest.ContentType = "multipart/form-data; boundary=" + mBoundary;
            // The content type must be set first; HttpWebRequest rejects header changes once the
            // request stream is open.
            mStream = mRequest.GetRequestStream();
        }

        // Write one part holding the bytes of a file stream
        public void AddFileContentPart(Stream fileStream, string partName, string fileName)
        {
            // Needs the stream opened by BeginMultipartContent; before it, mStream is null.
            Write(String.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\n", mBoundary, partName, fileName));
            Write("Content-Type: application/octet-stream\r\n\r\n");
            // Copies from the stream's current position to its end.
            fileStream.CopyTo(mStream);
            // This CRLF ends the part's content before the next boundary line.
            Write("\r\n");
        }

        // Write the closing boundary and close the request stream
        public void EndMultipartContent()
        {
            // Begin may have failed before the stream was opened
            if (mStream == null)
                return;

            Write(String.Format("--{0}--\r\n", mBoundary));
            mStream.Close();
            // Cleared so a second call returns at once instead of writing to a closed stream.
            mStream = null;
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            mStream.Write(bytes, 0, bytes.Length);
        }
    }
}
