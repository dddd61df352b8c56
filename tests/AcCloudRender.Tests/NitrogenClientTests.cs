using System;

using Autodesk.AutoCAD.WebServices.Clients.Nitrogen;
using Xunit;

namespace AcCloudRender.Tests
{
    public class NitrogenClientTests
    {
        [Fact]
        public void GivesApiUrlsOfFilesAndFolders()
        {
            NitrogenClient.ServiceUrl = "http://127.0.0.1:5080";

            Assert.Equal("http://127.0.0.1:5080/files/v1/user/@me/service/@default/folder/f1/file/a1",
                NitrogenClient.GetFileUrl("a1", "f1"));
            Assert.Equal("http://127.0.0.1:5080/folders/v1/user/u2/service/s3/folder/f1",
                NitrogenClient.GetFolderUrl("f1", "s3", "u2"));
        }
    }
}
