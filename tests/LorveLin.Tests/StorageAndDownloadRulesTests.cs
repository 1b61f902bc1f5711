/*
 * Checks that the folder size adds up file lengths through subfolders and is zero for a missing
 * folder. Also checks that a download file name is the last segment of a slash or backslash path,
 * or null when the input has no separator or is null.
 */
using System.IO;
using LorveLin.Storing;
using LorveLin.Web;
using Xunit;

namespace LorveLin.Tests
{
    public class StorageAndDownloadRulesTests : FreshFolder
    {
        [Fact]
        public void FolderSizeCountsFilesInSubfoldersAndIsZeroForAMissingFolder()
        {
            Directory.CreateDirectory("Images/Hotspot");
            File.WriteAllBytes("Images/42", new byte[300]);
            File.WriteAllBytes("Images/Hotspot/hotspot.png", new byte[20]);

            // The 300 bytes in Images plus the 20 bytes in Images/Hotspot give 320.
            Assert.Equal(320, StorageLimit.GetDirectorySize(Path.GetFullPath("Images")));
            Assert.Equal(0, StorageLimit.GetDirectorySize(Path.GetFullPath("Missing")));
        }

        [Fact]
        public void DownloadedFilesAreNamedByTheLastPartOfTheirUrl()
        {
            Assert.Equal("main-logo.png", DownloadHandler.GetFileNameFromWebName("http://backend.example/ssvr/files/main-logo.png"));
            Assert.Equal("hotspot.png", DownloadHandler.GetFileNameFromWebName("ssvr\\files\\hotspot.png"));
            // A bare name with no separator yields null rather than the name itself.
            Assert.Null(DownloadHandler.GetFileNameFromWebName("main-logo.png"));
            Assert.Null(DownloadHandler.GetFileNameFromWebName(null));
        }
    }
}
