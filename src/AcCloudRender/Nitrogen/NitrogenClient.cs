/*
 * Wraps a remote folder-and-file storage REST API as static calls that build URLs, send signed
 * HTTP requests and turn XML replies into objects. Each public method calls a private Invoke
 * helper. The helper checks arguments, builds the address with BuildFolderApiUrl or
 * BuildFileApiUrl and gets a request from CreateSignedRequest. It then adds headers and hands the
 * request to GetStorageResponse or GetEmptyResponse. Replies are read by one shared XmlSerializer
 * into NitrogenStorageResponse, and the public methods return its Files or Folders array or the
 * first item. ServiceUrl must be set before any call, since every URL starts with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.WebServices;

namespace Autodesk.AutoCAD.WebServices.Clients.Nitrogen
{
    /// <summary>
    /// Every member is static, so ServiceUrl and ApiVersion are shared by all callers in the
    /// process.
    /// </summary>
    public class NitrogenClient : OAuthClientBase
    {
        // Serialization
        private static XmlSerializer mStorageResponseSerializer;

        /// <summary>
        /// Base address put at the start of every built URL; if it is left null, the StringBuilder
        /// starts empty and the URL begins with the path, such as "/folders/v1/...".
        /// </summary>
        public static string ServiceUrl { get; set; }
        /// <summary>
        /// Fills the first path segment after "/folders" or "/files"; the static constructor sets
        /// it to "v1", and the public setter can change it later for all calls.
        /// </summary>
        public static string ApiVersion { get; set; } // "v1"
        
        // Default constants for user, service and folder
        public const string DefaultUserId    = "@me";
        public const string DefaultServiceId = "@default";
        public const string RootFolderId     = "@root";

        /// <summary>
        /// Runs once, before the first use of any static member, so the serializer and ApiVersion
        /// are ready before any URL is built.
        /// </summary>
        static NitrogenClient()
        {
            // Construct serialization objects
            mStorageResponseSerializer = new XmlSerializer(typeof(NitrogenStorageResponse));

            // set storage API version
            ApiVersion = "v1"; 
        }

        /// Helper function to construct Nitrogen API URL
        private static string BuildFolderApiUrl(string folderId, string serviceId, string userId)
        {
            // Format arguments run version, user, service, folder, the reverse of the parameter
            // order; with ServiceUrl "S" and defaults this gives
            // "S/folders/v1/user/@me/service/@default/folder/@root".
            string nitrogenApiUrlFormat = "/folders/{0}/user/{1}/service/{2}/folder/{3}";
            var builder = new StringBuilder(ServiceUrl);
            builder.AppendFormat(nitrogenApiUrlFormat, ApiVersion, userId, serviceId, folderId);
            return builder.ToString();
        }

        private static string BuildFileApiUrl(string fileId, string fileVersion, string folderId, string serviceId, string userId)
        {
            // Same layout as the folder URL but under "/files"; for example, folder "F", file "X"
            // and version "2" give "S/files/v1/user/@me/service/@default/folder/F/file/X/2".
            string nitrogenApiUrlFormat = "/files/{0}/user/{1}/service/{2}/folder/{3}";
            var builder = new StringBuilder(ServiceUrl);
            builder.AppendFormat(nitrogenApiUrlFormat, ApiVersion, userId, serviceId, folderId);
            // A null fileId leaves the folder-level file URL, which creation and upload POST to;
            // fileVersion is appended only when a fileId is present.
            if (fileId != null)
            {
                builder.AppendFormat("/file/{0}", fileId);

                if (fileVersion != null)
                    builder.AppendFormat("/{0}", fileVersion);

            }
            
            return builder.ToString();
        }

        // Helper function to sign and process a request then return a storage response
        private static NitrogenStorageResponse GetStorageResponse(HttpWebRequest request)
        {
            // HttpWebRequest.GetResponse throws WebException for error statuses itself, so this
            // code only sees success codes; any code other than 200, such as 201, still ends in
            // HttpWebRequestException. The using disposes the response on both paths.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        // The as cast yields null when deserialization produces something other
                        // than NitrogenStorageResponse, which is why the public callers test for a
                        // null response.
                        return mStorageResponseSerializer.Deserialize(stream) as NitrogenStorageResponse;
                    }
                }
                throw new HttpWebRequestException(response);
            }
        }

        // Helper function to sign and process a request with no response content
        private static void GetEmptyResponse(HttpWebRequest request)
        {
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                // Only 200 passes; a 204 No Content reply is also treated as a failure here.
                if(response.StatusCode != HttpStatusCode.OK)
                    throw new HttpWebRequestException(response);
            }
        }

        // Return content of a remote path
        private static NitrogenStorageResponse InvokeListFolderContent(string folderId = RootFolderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            string requestUrl = BuildFolderApiUrl(folderId, serviceId, userId);

            HttpMethod method = HttpMethod.Get;
            // Listing is a plain signed GET; the returned response holds both the Files and
            // Folders arrays that the public listing methods pick from.
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);

            return GetStorageResponse(request);
        }

        // Helper function to sign create a remote folder and return and storage response
        private static NitrogenStorageResponse InvokeCreateFolder(string folderName, string folderId = RootFolderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            // An empty or null name is rejected before any request is created.
            if (String.IsNullOrEmpty(folderName))
                throw new ArgumentException("folderName");
            
            string requestUrl = BuildFolderApiUrl(folderId, serviceId, userId);
            
            // Build a request
            HttpMethod method = HttpMethod.Post;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);
            // The new folder's name travels in the x-ads-name header, HTML-encoded, so "a&b" is
            // sent as "a&amp;b"; the POST goes to the parent folder's URL.
            request.Headers[NitrogenMetaKeys.Name] =  HttpUtility.HtmlEncode(folderName);

            return GetStorageResponse(request);
        }

        // Helper function to create a remote empty file
        private static NitrogenStorageResponse InvokeCreateEmptyFile(string fileName, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName");
            
            // folderId is not checked; AppendFormat renders a null argument as empty, so the URL
            // would end in "/folder/".
            string requestUrl = BuildFileApiUrl(null, null, folderId, serviceId, userId);

            // Build a request
            HttpMethod method = HttpMethod.Post;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);
            // Path.GetFileName keeps only the last path part before encoding, so "C:\tmp\a.dwg"
            // becomes "a.dwg".
            request.Headers[NitrogenMetaKeys.Name] = HttpUtility.HtmlEncode(Path.GetFileName(fileName));
            
            return GetStorageResponse(request);
        }

        // Helper function to update metadata of a remote file
        private static NitrogenStorageResponse InvokeUpdateFileMetadata(Dictionary<string, string> meta, string fileId, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            // Only these three are checked; serviceId and userId fall back to the default
            // constants when omitted.
            if (meta == null)
                throw new ArgumentNullException("meta");
            if (fileId == null)
                throw new ArgumentNullException("fileId");
            if (folderId == null)
                throw new ArgumentNullException("folderId");

            string requestUrl = BuildFileApiUrl(fileId, null, folderId, serviceId, userId);
           
            // Build the request
            HttpMethod method = HttpMethod.Put;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);
            // The PUT carries no body, so the headers are the whole update; each key becomes a
            // header name, and the indexer replaces any header already set under that name.
            foreach (var pair in meta)
            {
                request.Headers[pair.Key] = pair.Value;
            }

            return GetStorageResponse(request);
        }

        // Helper function to update metadata of a remote folder
        private static NitrogenStorageResponse InvokeUpdateFolderMetadata(Dictionary<string, string> meta, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (meta == null)
                throw new ArgumentNullException("meta");
            if (folderId == null)
                throw new ArgumentNullException("folderId");

            // Folder metadata is updated at the same URL that listing uses, differing only by the
            // PUT method.
            string requestUrl = BuildFolderApiUrl(folderId, serviceId, userId);

            // Build the request
            HttpMethod method = HttpMethod.Put;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);
            foreach (var pair in meta)
            {
                request.Headers[pair.Key] = pair.Value;
            }

            return GetStorageResponse(request);
        }

        // Helper function to upload a remote file
        private static NitrogenStorageResponse InvokeUploadFile(Stream fileStream, string fileName, Dictionary<string, string> meta, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (fileStream == null)
                throw new ArgumentNullException("fileStream");
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName");
            if (folderId == null)
                throw new ArgumentNullException("folderId");

            string requestUrl = BuildFileApiUrl(null, null, folderId, serviceId, userId);
            
            HttpMethod method = HttpMethod.Post;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);
            // Unlike folder and empty-file creation, the name here is URL-encoded, so "a b.dwg" is
            // sent as "a+b.dwg".
            request.Headers[NitrogenMetaKeys.Name] = HttpUtility.UrlEncode(fileName);
            
            // Add meta to headers
            if (meta != null)
            {
                // Meta is applied after the name header, so an entry keyed "x-ads-name" replaces
                // the encoded file name. A null meta is allowed here, unlike in the update
                // helpers.
                foreach (var pair in meta)
                {
                    request.Headers[pair.Key] = pair.Value;
                }
            }

            // Multipart encoding is used to write a file stream to the request
            var multipart = new WebServiceMultipartRequest(request);
            try
            {
                // The file content is written as one multipart part into the request before the
                // response is read.
                multipart.BeginMultipartContent();
                // API Spec specifies that part name is filename
                string partName = "filename";
                multipart.AddFileContentPart(fileStream, partName, fileName);
            }
            finally
            {
                // Runs in finally so the multipart body is ended even if starting it or adding the
                // part throws; the exception still propagates and no response is read.
                multipart.EndMultipartContent();
            }

            // The response is requested only after the whole file has been written into the
            // request.
            return GetStorageResponse(request);
        }

        // Helper for deleteing a remote file
        private static void InvokeDeleteFile(string fileId, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (fileId == null)
                throw new ArgumentNullException("fileId");
            if (folderId == null)
                throw new ArgumentNullException("folderId");

            string requestUrl = BuildFileApiUrl(fileId, null, folderId, serviceId, userId);

            // Delete command
            HttpMethod method = HttpMethod.Delete;
            HttpWebRequest request = CreateSignedRequest(method, requestUrl, null);

            // A successful delete must answer 200; no content is parsed.
            GetEmptyResponse(request);
        }

        /// <summary>
        /// This is an iterator, so no request is sent until enumeration starts, and each new
        /// enumeration sends a fresh GET. Files are yielded before folders, a missing array is
        /// skipped, and a null response gives an empty sequence.
        /// </summary>
        public static IEnumerable<NitrogenStorageObject> ListFolderContent(string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeListFolderContent(folderId, serviceId, userId);
            if (response != null)
            {
                if (response.Files != null)
                {
                    foreach (var file in response.Files)
                        yield return file;
                }
                if (response.Folders != null)
                {
                    foreach (var folder in response.Folders)
                        yield return folder;
                }
            }
        }

        /// <summary>
        /// Returns null both when the response is null and when the reply has no Folders element,
        /// so callers must handle null as well as an empty array.
        /// </summary>
        public static NitrogenFolder[] ListChildFolders(string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeListFolderContent(folderId, serviceId, userId);
            if (response == null)
                return null;

            return response.Folders;
        }

        /// <summary>
        /// Same as ListChildFolders but for the Files array, with the same null cases.
        /// </summary>
        public static NitrogenFile[] ListChildFiles(string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeListFolderContent(folderId, serviceId, userId);
            if (response == null)
                return null;

            return response.Files;
        }

        /// <summary>
        /// The first folder in the reply is taken as the created one; the result is null if the
        /// array is missing or empty.
        /// </summary>
        public static NitrogenFolder CreateFolder(string folderName, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeCreateFolder(folderName, folderId, serviceId, userId);
            if (response == null || response.Folders == null)
                return null;
            return response.Folders.FirstOrDefault();
        }

        /// <summary>
        /// Returns the first file in the POST reply, or null when the reply lists no files.
        /// </summary>
        public static NitrogenFile CreateEmptyFile(string fileName, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeCreateEmptyFile(fileName, folderId, serviceId, userId);
            if (response == null || response.Files == null)
                return null;
            return response.Files.FirstOrDefault();
        }

        /// <summary>
        /// A missing fileId, folderId or meta throws before any request is sent; otherwise the
        /// first file in the reply is returned.
        /// </summary>
        public static NitrogenFile UpdateFileMeta(Dictionary<string, string> meta, string fileId, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeUpdateFileMetadata(meta, fileId, folderId, serviceId, userId);
            if (response == null || response.Files == null)
                return null;

            return response.Files.FirstOrDefault();
        }

        public static NitrogenFolder UpdateFolderMeta(Dictionary<string, string> meta, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeUpdateFolderMetadata(meta, folderId, serviceId, userId);
            if (response == null || response.Folders == null)
                return null;

            return response.Folders.FirstOrDefault();
        }

        /// <summary>
        /// Argument checks happen in InvokeUploadFile; the reply's first file entry is returned as
        /// the uploaded file.
        /// </summary>
        public static NitrogenFile UploadFile(Stream fileStream, string fileName, Dictionary<string, string> meta, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            var response = InvokeUploadFile(fileStream, fileName, meta, folderId, serviceId, userId);
            if (response == null || response.Files == null)
                return null;

            return response.Files.FirstOrDefault();
        }

        /// <summary>
        /// Uploads a file from disk under its bare file name, so "C:\tmp\a.dwg" is stored as
        /// "a.dwg".
        /// </summary>
        public static NitrogenFile UploadFile(string filePath, Dictionary<string, string> meta, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (filePath == null)
                throw new ArgumentException("filePath");
            if (folderId == null)
                throw new ArgumentException("folderId");

            string fileName = Path.GetFileName(filePath);
            // FileShare.Read lets other readers open the file during the upload but blocks
            // writers; the stream is disposed whether the upload returns or throws, and a missing
            // file throws before any request is made.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return NitrogenClient.UploadFile(fileStream, fileName, meta, folderId, serviceId, userId);
            }
        }

        public static void DeleteFile(string fileId, string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            // Returns nothing; any failure comes back as an exception from the request or from
            // GetEmptyResponse.
            InvokeDeleteFile(fileId, folderId, serviceId, userId);
        }

        // Returns the API url of a file
        public static string GetFileUrl(string fileId, string parentFolderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            // Builds the address only, with no request; it is the same URL that metadata updates
            // and deletes use for this file.
            if (fileId == null)
                throw new ArgumentNullException("fileId");
            if (parentFolderId == null)
                throw new ArgumentNullException("parentFolderId");

            return BuildFileApiUrl(fileId, null, parentFolderId, serviceId, userId);
        }

        // Returns the API url of a folder
        public static string GetFolderUrl(string folderId, string serviceId = DefaultServiceId, string userId = DefaultUserId)
        {
            if (folderId == null)
                throw new ArgumentNullException("folderId");

            // Returns the same URL used for listing and for folder metadata updates.
            return BuildFolderApiUrl(folderId, serviceId, userId);
        }        
    }

    /// <summary>
    /// Root element "Response" in this namespace must match the reply, because the shared
    /// serializer is built for this type.
    /// </summary>
    [Serializable()]
    [XmlRootAttribute("Response", Namespace = "http://ns.autodesk.com/storage/v1")]
    [XmlTypeAttribute("Response", Namespace = "http://ns.autodesk.com/storage/v1")]
    public class NitrogenStorageResponse
    {
        /// <summary>
        /// Paging fields; a missing element leaves 0, and nothing in this client reads them or asks
        /// for later pages.
        /// </summary>
        [XmlElement("itemsPerPage")]
        public int ItemsPerPage { get; set; }

        [XmlElement("startIndex")]
        public int StartIndex { get; set; }

        [XmlElement("totalResults")]
        public int TotalResults { get; set; }

        /// <summary>
        /// Without XmlArrayItem, each item is named after its XmlType, so files are read from
        /// &lt;File&gt; elements inside &lt;Files&gt; and folders from &lt;Folder&gt; inside
        /// &lt;Folders&gt;.
        /// </summary>
        [XmlArrayAttribute("Files")]
        public NitrogenFile[] Files { get; set; }

        [XmlArrayAttribute("Folders")]
        public NitrogenFolder[] Folders { get; set; }
    }

    /// <summary>
    /// Shared base of files and folders, so ListFolderContent can return both in one sequence.
    /// </summary>
    [Serializable()]
    [XmlTypeAttribute()]
    public class NitrogenStorageObject
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("parentId")]
        public string ParentId { get; set; }

        [XmlElement("serviceId")]
        public string ServiceId { get; set; }

        [XmlElement("ownerId")]
        public string OwnerId { get; set; }

        [XmlElement("ownerName")]
        public string OwnerName { get; set; }

        /// <summary>
        /// Read as an xs:dateTime value; a missing element leaves DateTime.MinValue.
        /// </summary>
        [XmlElement("created")]
        public DateTime Created { get; set; }

        [XmlElement("modified")]
        public DateTime Modified { get; set; }
        
        /// <summary>
        /// Name and value pairs read from &lt;Attribute&gt; items inside the &lt;Attributes&gt;
        /// element.
        /// </summary>
        [XmlArrayAttribute("Attributes")]
        public NitrogenMeta[] Meta { get; set; }
    }

    [Serializable()]
    [XmlTypeAttribute("File")]
    public class NitrogenFile : NitrogenStorageObject
    {
        /// <summary>
        /// Size read from the fileSize element; a missing element leaves 0.
        /// </summary>
        [XmlElement("fileSize")]
        public long FileSize { get; set; }

        [XmlElement("mimeType")]
        public string MimeType { get; set; }
    }

    [Serializable()]
    [XmlTypeAttribute("Attribute")]
    public class NitrogenMeta
    {
        /// <summary>
        /// One attribute name with its value, read from the name and value elements.
        /// </summary>
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Adds no fields of its own; it exists so folder items get the &lt;Folder&gt; element name and
    /// their own type.
    /// </summary>
    [Serializable()]
    [XmlTypeAttribute("Folder")]
    public class NitrogenFolder : NitrogenStorageObject
    {
    }

    /// <summary>
    /// Header names for storage metadata; each starts with MetaKeyPrefix. This client sets only
    /// Name itself, and any others go out through the meta dictionaries.
    /// </summary>
    public static class NitrogenMetaKeys
    {
        public const string Id              = "x-ads-id";
        public const string Name            = "x-ads-name";
        public const string ParentId        = "x-ads-parentid";
        public const string ServiceId       = "x-ads-service-id";
        public const string OwnerId         = "x-ads-ownerid";
        public const string OwnerName       = "x-ads-ownername";
        public const string CreatedTime     = "x-ads-createdtime";
        public const string ModifiedTime    = "x-ads-modifiedtime";
        public const string Hash            = "x-ads-hash";
        public const string AclAllow        = "x-ads-acl-allow";
        public const string Version         = "x-ads-version";
        public const string FileSize        = "x-ads-filesize";
        public const string MimeType        = "x-ads-mimetype";
        public const string MetaKeyPrefix   = "x-ads-";
    }
}
