/*
 * Runs one Nitrogen storage round trip from the command line: it creates a folder under the root,
 * uploads each file given, adds an empty notes.txt, tags that file and the folder with a status
 * attribute, lists the folder with the web URLs of its items, then deletes the empty file and
 * lists again. Credentials come from environment variables, and a variable that is not set leaves
 * its property null, which OAuthClientBase signs as an empty string. Exit code 2 means bad usage,
 * 1 means any exception, and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.WebServices;
using Autodesk.AutoCAD.WebServices.Clients.Nitrogen;

namespace NitrogenExample
{
    // Does the caller's part: sets the service URL and the credentials, then runs each NitrogenClient job
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The folder name and at least one file path are both required, so fewer than three
            // arguments is a usage error.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: NitrogenExample <service-url> <folder-name> <file>... (credentials in "
                    + "NITROGEN_CONSUMER_KEY, NITROGEN_CONSUMER_SECRET, NITROGEN_TOKEN and NITROGEN_TOKEN_SECRET)");
                return 2;
            }

            // These static settings have to be in place before the first NitrogenClient call,
            // because every request is built and signed from them.
            NitrogenClient.ServiceUrl = args[0];
            OAuthClientBase.ConsumerKey = Environment.GetEnvironmentVariable("NITROGEN_CONSUMER_KEY");
            OAuthClientBase.ConsumerSecret = Environment.GetEnvironmentVariable("NITROGEN_CONSUMER_SECRET");
            OAuthClientBase.AccessToken = Environment.GetEnvironmentVariable("NITROGEN_TOKEN");
            OAuthClientBase.AccessTokenSecret = Environment.GetEnvironmentVariable("NITROGEN_TOKEN_SECRET");
            try
            {
                // The new folder's Id is the parent for every later upload, update, listing and
                // delete.
                var folder = NitrogenClient.CreateFolder(args[1], NitrogenClient.RootFolderId);
                Print("created folder", folder);
                foreach (string path in args.Skip(2))
                {
                    var meta = new Dictionary<string, string> { { "x-ads-source", "NitrogenExample" } };
                    Print("uploaded", NitrogenClient.UploadFile(path, meta, folder.Id));
                }
                var empty = NitrogenClient.CreateEmptyFile("notes.txt", folder.Id);
                Print("created empty file", empty);

                var status = new Dictionary<string, string> { { "x-ads-status", "reviewed" } };
                Print("updated", NitrogenClient.UpdateFileMeta(status, empty.Id, folder.Id));
                Print("updated", NitrogenClient.UpdateFolderMeta(status, folder.Id));

                // The listing is kept so that URLs can be printed for its files; OfType drops the
                // folders.
                var listed = List(folder);
                Console.WriteLine("url of {0}: {1}", folder.Name, NitrogenClient.GetFolderUrl(folder.Id));
                foreach (var file in listed.OfType<NitrogenFile>())
                    Console.WriteLine("url of {0}: {1}", file.Name, NitrogenClient.GetFileUrl(file.Id, folder.Id));

                NitrogenClient.DeleteFile(empty.Id, folder.Id);
                Console.WriteLine("deleted {0}", empty.Name);
                // This second listing should no longer show notes.txt.
                List(folder);
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception type and message are printed, not the stack trace.
                Console.Error.WriteLine("error: {0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }

        // Prints the content of a folder and returns it
        private static List<NitrogenStorageObject> List(NitrogenFolder folder)
        {
            Console.WriteLine("content of {0}:", folder.Name);
            // ToList runs the listing once, so the printed items and the returned list are the
            // same objects.
            var items = NitrogenClient.ListFolderContent(folder.Id).ToList();
            foreach (var item in items)
                Print(" ", item);
            return items;
        }

        // Name, id, size and attributes of a file or folder
        private static void Print(string what, NitrogenStorageObject item)
        {
            var file = item as NitrogenFile;
            // Only files have a size; any other storage object shows as "folder".
            string size = file != null ? file.FileSize + " bytes" : "folder";
            // A null Meta prints as empty brackets, and a status attribute prints as
            // "[x-ads-status=reviewed]".
            string attributes = String.Join(", ", (item.Meta ?? new NitrogenMeta[0]).Select(m => m.Name + "=" + m.Value));
            Console.WriteLine("{0} {1}  id {2}  {3}  [{4}]", what, item.Name, item.Id, size, attributes);
        }
    }
}
