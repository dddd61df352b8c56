using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Autodesk.AutoCAD.WebServices;
using Autodesk.AutoCAD.WebServices.Clients.Nitrogen;
using Xunit;

namespace AcCloudRender.Tests
{
    // NitrogenClient's settings are static: the tests of this one class never run in parallel
    public class NitrogenClientTests : IClassFixture<NitrogenServerFixture>
    {
        private const string Root = NitrogenClient.RootFolderId;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset happens before every test.
        /// </summary>
        public NitrogenClientTests(NitrogenServerFixture server)
        {
            NitrogenClient.ServiceUrl = server.ServiceUrl;
            OAuthClientBase.ConsumerKey = NitrogenServerFixture.ConsumerKey;
            OAuthClientBase.ConsumerSecret = NitrogenServerFixture.ConsumerSecret;
            OAuthClientBase.AccessToken = NitrogenServerFixture.Token;
            OAuthClientBase.AccessTokenSecret = NitrogenServerFixture.TokenSecret;
        }

        // A fresh folder under the root for one test
        private static NitrogenFolder NewFolder()
        {
            return NitrogenClient.CreateFolder(Guid.NewGuid().ToString("N"), Root);
        }

        private static Dictionary<string, string> Attributes(NitrogenStorageObject item)
        {
            // A null Meta or two attributes with the same name would make ToDictionary throw and
            // fail the test.
            return item.Meta.ToDictionary(m => m.Name, m => m.Value);
        }

        [Fact]
        public void GivesApiUrlsOfFilesAndFolders()
        {
            // A fixed address makes the expected strings exact, and the constructor restores the
            // fixture's URL for the next test.
            NitrogenClient.ServiceUrl = "http://127.0.0.1:5080";

            // The two-argument form fills in version v1, user @me and service @default, so folder
            // f1 and file a1 give .../user/@me/service/@default/folder/f1/file/a1.
            Assert.Equal("http://127.0.0.1:5080/files/v1/user/@me/service/@default/folder/f1/file/a1",
                NitrogenClient.GetFileUrl("a1", "f1"));
            // The arguments go in the order folder, service, user, so ("f1", "s3", "u2") gives
            // user/u2/service/s3/folder/f1.
            Assert.Equal("http://127.0.0.1:5080/folders/v1/user/u2/service/s3/folder/f1",
                NitrogenClient.GetFolderUrl("f1", "s3", "u2"));
        }

        [Fact]
        public void ListsFolderContent()
        {
            var folder = NewFolder();
            var child = NitrogenClient.CreateFolder("textures", folder.Id);
            var file = NitrogenClient.CreateEmptyFile("scene.dwg", folder.Id);

            var content = NitrogenClient.ListFolderContent(folder.Id).ToList();
            // The file is expected before the child folder even though the folder was created
            // first, so the listing puts files ahead of folders.
            Assert.Equal(new[] { file.Id, child.Id }, content.Select(i => i.Id));
            Assert.Equal(child.Id, Assert.Single(NitrogenClient.ListChildFolders(folder.Id)).Id);
            Assert.Equal("scene.dwg", Assert.Single(NitrogenClient.ListChildFiles(folder.Id)).Name);
        }

        [Fact]
        public void CreatesFolder()
        {
            // The name mixes characters that HTML and URLs treat specially with a non-ASCII
            // letter, to check that it comes back unchanged.
            var folder = NitrogenClient.CreateFolder("Renders & <Drafts> é", Root);

            Assert.Equal("Renders & <Drafts> é", folder.Name);
            Assert.Equal(Root, folder.ParentId);
            Assert.Contains(NitrogenClient.ListChildFolders(Root), f => f.Id == folder.Id);
        }

        [Fact]
        public void CreatesEmptyFileNamedAfterThePathsLastPart()
        {
            var folder = NewFolder();

            // Only the path's last part becomes the name, and the ampersand and the space survive.
            var file = NitrogenClient.CreateEmptyFile(Path.Combine("drafts", "plan & notes.dwg"), folder.Id);

            Assert.Equal("plan & notes.dwg", file.Name);
            Assert.Equal(0, file.FileSize);
            Assert.Equal(folder.Id, file.ParentId);
        }

        [Fact]
        public void UploadsFileFromPathWithMetadata()
        {
            var folder = NewFolder();
            // A random directory keeps runs apart, and the plus sign in the name would turn into a
            // space if it were form-decoded, so the name assertion checks that it is kept.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "site plan+1.dwg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // WriteAllText writes UTF-8 without a BOM, so "fourteen bytes" is 8 + 1 + 5 = 14
            // bytes, the size asserted below.
            File.WriteAllText(path, "fourteen bytes");
            try
            {
                var meta = new Dictionary<string, string> { { "x-ads-project", "tower" } };
                var file = NitrogenClient.UploadFile(path, meta, folder.Id);

                Assert.Equal("site plan+1.dwg", file.Name);
                Assert.Equal(14, file.FileSize);
                Assert.Equal("tower", Attributes(file)["x-ads-project"]);
                Assert.Equal(file.Id, Assert.Single(NitrogenClient.ListChildFiles(folder.Id)).Id);
            }
            finally
            {
                // A recursive delete removes the temporary directory even when an assertion has
                // failed.
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public void UpdatesFileMetadata()
        {
            var folder = NewFolder();
            var file = NitrogenClient.CreateEmptyFile("scene.dwg", folder.Id);

            var updated = NitrogenClient.UpdateFileMeta(new Dictionary<string, string> { { "x-ads-status", "final" } }, file.Id, folder.Id);

            Assert.Equal("final", Attributes(updated)["x-ads-status"]);
            // Reading the file back through a listing checks that the server stored the change,
            // not only that the response carried it.
            Assert.Equal("final", Attributes(NitrogenClient.ListChildFiles(folder.Id)[0])["x-ads-status"]);
        }

        [Fact]
        public void UpdatesFolderMetadata()
        {
            var folder = NewFolder();

            var updated = NitrogenClient.UpdateFolderMeta(new Dictionary<string, string> { { "x-ads-status", "shared" } }, folder.Id);

            // The same Id shows that the update changed the folder rather than creating a new one.
            Assert.Equal(folder.Id, updated.Id);
            Assert.Equal("shared", Attributes(updated)["x-ads-status"]);
        }

        [Fact]
        public void DeletesFile()
        {
            var folder = NewFolder();
            var file = NitrogenClient.CreateEmptyFile("scene.dwg", folder.Id);

            NitrogenClient.DeleteFile(file.Id, folder.Id);

            Assert.Empty(NitrogenClient.ListChildFiles(folder.Id));
        }

        [Fact]
        public void RefusesRequestSignedWithWrongSecret()
        {
            // The key and the token still match, so only the signature check can reject this
            // request; the constructor restores the secret afterwards.
            OAuthClientBase.AccessTokenSecret = "wrong";

            var error = Assert.Throws<WebException>(() => NitrogenClient.ListChildFiles(Root));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void UnknownFolderIsNotFound()
        {
            // An id that no folder has is answered with 404.
            var error = Assert.Throws<WebException>(() => NitrogenClient.ListChildFiles("no-such-folder"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void EmptyNamesThrowBeforeAnyRequest()
        {
            Assert.Throws<ArgumentException>(() => NitrogenClient.CreateFolder("", Root));
            Assert.Throws<ArgumentException>(() => NitrogenClient.CreateEmptyFile("", Root));
            // This call uses the stream overload with null metadata.
            Assert.Throws<ArgumentException>(() => NitrogenClient.UploadFile(new MemoryStream(), "", null, Root));
        }
    }
}
