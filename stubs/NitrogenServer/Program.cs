// A stand-in for the Nitrogen storage service, which can't be had here. It serves the routes that
// NitrogenClient calls, keeps its folders and files in memory, answers with the client's own
// NitrogenStorageResponse XML and checks the OAuth 1.0 signature of each request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Autodesk.AutoCAD.WebServices.Clients.Nitrogen;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;

namespace NitrogenServer
{
    public static class Program
    {
        private static XmlSerializer mSerializer = new XmlSerializer(typeof(NitrogenStorageResponse));
        private static ConcurrentDictionary<string, NitrogenStorageObject> mObjects = new ConcurrentDictionary<string, NitrogenStorageObject>();
        private static IConfiguration mOAuth;

        public static void Main(string[] args)
        {
            var options = new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory };
            var app = WebApplication.CreateBuilder(options).Build();
            mOAuth = app.Configuration.GetSection("OAuth");

            // The root folder exists from the start
            var root = New(new NitrogenFolder(), null, NitrogenClient.DefaultServiceId, NitrogenClient.DefaultUserId);
            root.Id = root.Name = NitrogenClient.RootFolderId;
            mObjects[root.Id] = root;

            app.Use(async (context, next) =>
            {
                if (!IsSigned(context))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            string folder = "/{version}/user/{userId}/service/{serviceId}/folder/{folderId}";
            app.MapGet("/folders" + folder, ListFolder);
            app.MapPost("/folders" + folder, CreateFolder);
            app.MapPut("/folders" + folder, UpdateFolder);
            app.MapPost("/files" + folder, CreateFile);
            app.MapPut("/files" + folder + "/file/{fileId}", UpdateFile);
            app.MapDelete("/files" + folder + "/file/{fileId}", DeleteFile);
            app.Run();
        }

        // Child files and folders of a folder
        private static IResult ListFolder(string folderId)
        {
            if (Find<NitrogenFolder>(folderId, null) == null)
                return Results.NotFound();

            var children = mObjects.Values.Where(o => o.ParentId == folderId).OrderBy(o => o.Created).ToArray();
            return Answer(children.OfType<NitrogenFile>().ToArray(), children.OfType<NitrogenFolder>().ToArray());
        }

        private static IResult CreateFolder(HttpRequest request, string folderId, string serviceId, string userId)
        {
            if (Find<NitrogenFolder>(folderId, null) == null)
                return Results.NotFound();

            // The client HtmlEncodes the name of a folder
            var folder = New(new NitrogenFolder(), folderId, serviceId, userId);
            Apply(folder, request.Headers, WebUtility.HtmlDecode);
            mObjects[folder.Id] = folder;
            return Answer(null, folder);
        }

        private static IResult UpdateFolder(HttpRequest request, string folderId)
        {
            var folder = Find<NitrogenFolder>(folderId, null);
            if (folder == null)
                return Results.NotFound();

            Apply(folder, request.Headers, name => name);
            return Answer(null, folder);
        }

        // An upload with a multipart body, or an empty file with none
        private static async Task<IResult> CreateFile(HttpRequest request, string folderId, string serviceId, string userId)
        {
            if (Find<NitrogenFolder>(folderId, null) == null)
                return Results.NotFound();

            // The client HtmlEncodes the name of an empty file and UrlEncodes that of an upload
            var file = New(new NitrogenFile(), folderId, serviceId, userId);
            Func<string, string> decode = WebUtility.HtmlDecode;
            if (request.HasFormContentType)
            {
                var part = (await request.ReadFormAsync()).Files["filename"];
                if (part == null)
                    return Results.BadRequest();
                file.FileSize = part.Length;
                file.MimeType = part.ContentType;
                decode = WebUtility.UrlDecode;
            }
            Apply(file, request.Headers, decode);
            mObjects[file.Id] = file;
            return Answer(file, null);
        }

        private static IResult UpdateFile(HttpRequest request, string folderId, string fileId)
        {
            var file = Find<NitrogenFile>(fileId, folderId);
            if (file == null)
                return Results.NotFound();

            Apply(file, request.Headers, name => name);
            return Answer(file, null);
        }

        private static IResult DeleteFile(string folderId, string fileId)
        {
            if (Find<NitrogenFile>(fileId, folderId) == null)
                return Results.NotFound();

            mObjects.TryRemove(fileId, out _);
            return Results.Ok();
        }

        // An object of the given type by id, under parentId unless that is null
        private static T Find<T>(string id, string parentId) where T : NitrogenStorageObject
        {
            mObjects.TryGetValue(id, out var found);
            var item = found as T;
            return item != null && (parentId == null || item.ParentId == parentId) ? item : null;
        }

        private static T New<T>(T item, string parentId, string serviceId, string userId) where T : NitrogenStorageObject
        {
            item.Id = Guid.NewGuid().ToString("N");
            item.ParentId = parentId;
            item.ServiceId = serviceId;
            item.OwnerId = userId;
            item.Created = item.Modified = DateTime.UtcNow;
            return item;
        }

        // x-ads-name sets the name; every other x-ads- header sets the attribute of its name
        private static void Apply(NitrogenStorageObject item, IHeaderDictionary headers, Func<string, string> decodeName)
        {
            foreach (var header in headers)
            {
                if (String.Equals(header.Key, NitrogenMetaKeys.Name, StringComparison.OrdinalIgnoreCase))
                    item.Name = decodeName(header.Value);
                else if (header.Key.StartsWith(NitrogenMetaKeys.MetaKeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var others = (item.Meta ?? new NitrogenMeta[0]).Where(m => !String.Equals(m.Name, header.Key, StringComparison.OrdinalIgnoreCase));
                    item.Meta = others.Append(new NitrogenMeta { Name = header.Key, Value = header.Value }).ToArray();
                }
            }
            item.Modified = DateTime.UtcNow;
        }

        private static IResult Answer(NitrogenFile file, NitrogenFolder folder)
        {
            return Answer(file == null ? new NitrogenFile[0] : new[] { file }, folder == null ? new NitrogenFolder[0] : new[] { folder });
        }

        private static IResult Answer(NitrogenFile[] files, NitrogenFolder[] folders)
        {
            var response = new NitrogenStorageResponse { Files = files, Folders = folders };
            response.TotalResults = response.ItemsPerPage = files.Length + folders.Length;
            using (var stream = new MemoryStream())
            {
                mSerializer.Serialize(stream, response);
                return Results.Bytes(stream.ToArray(), "application/xml");
            }
        }

        // Recomputes the OAuth 1.0 HMAC-SHA1 signature of a request and compares it with the one given
        private static bool IsSigned(HttpContext context)
        {
            string header = context.Request.Headers.Authorization;
            if (header == null || !header.StartsWith("OAuth "))
                return false;

            var oauth = new Dictionary<string, string>();
            foreach (string pair in header.Substring(6).Split(','))
            {
                string[] parts = pair.Trim().Split('=', 2);
                if (parts.Length == 2)
                    oauth[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1].Trim('"'));
            }
            if (oauth.GetValueOrDefault("oauth_consumer_key") != mOAuth["ConsumerKey"] || oauth.GetValueOrDefault("oauth_token") != mOAuth["Token"]
                || !oauth.TryGetValue("oauth_signature", out string signature))
                return false;

            var parameters = oauth.Where(p => p.Key != "oauth_signature" && p.Key != "realm")
                .Concat(context.Request.Query.SelectMany(q => q.Value.Select(v => new KeyValuePair<string, string>(q.Key, v))))
                .Select(p => Tuple.Create(Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value ?? "")))
                .OrderBy(p => p.Item1, StringComparer.Ordinal)
                .ThenBy(p => p.Item2, StringComparer.Ordinal);
            string path = context.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0];
            string url = context.Request.Scheme + "://" + context.Request.Host + path;
            string text = context.Request.Method + "&" + Uri.EscapeDataString(url) + "&"
                + Uri.EscapeDataString(String.Join("&", parameters.Select(p => p.Item1 + "=" + p.Item2)));
            string key = Uri.EscapeDataString(mOAuth["ConsumerSecret"]) + "&" + Uri.EscapeDataString(mOAuth["TokenSecret"]);
            byte[] hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(hash) == signature;
        }
    }
}
