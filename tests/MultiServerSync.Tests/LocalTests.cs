using System.Collections.ObjectModel;
using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Tests;

public class LocalTests
{
    [Fact]
    public void UpdateVersionsCompareByNumbers()
    {
        Assert.True(UpdateService.IsNewer("1.10.0", "1.9.3"));
        Assert.True(UpdateService.IsNewer("v2.0", "1.9.9.9"));
        Assert.False(UpdateService.IsNewer("1.2", "1.2.0.0"));
        Assert.False(UpdateService.IsNewer("", "0.1"));
    }

    [Fact]
    public async Task UpdatePackageIsTakenOnlyOverHttps()
    {
        // The test expects the http scheme to be refused before any request, so nothing on port 9
        // is ever contacted.
        var release = new RemoteRelease { Version = "99.0", PackageUrl = "http://127.0.0.1:9/multiserversync.zip" };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => UpdateService.DownloadAndStageAsync(release, new Progress<UpdateProgress>()));
        Assert.Contains("https", error.Message);
    }

    [Fact]
    public void RestoreWritesRealIconFiles()
    {
        FolderIcons.Restore();
        foreach (var name in new[] { FolderIcons.AppIconName, FolderIcons.DataIconName, FolderIcons.UserDataIconName })
        {
            var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));
            // ICO header: reserved 0, type 1, one image, 32 by 32.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 32, 32 }, bytes[..8]);
            // The image size at offset 14 is the file length less the 6-byte header and the
            // 16-byte directory entry.
            Assert.Equal(BitConverter.ToInt32(bytes, 14), bytes.Length - 22);
            // 40 is the BITMAPINFOHEADER size, so the image is a bitmap and not PNG.
            Assert.Equal(40, BitConverter.ToInt32(bytes, 22));
        }
        // The app icon is a round orange badge: its centre is opaque, its corner clear.
        var app = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, FolderIcons.AppIconName));
        // Pixels start at 62 (22 + 40), 4 bytes each in BGRA order, so row 16, column 16 sits at
        // 62 + 528 * 4 = 2174.
        Assert.Equal(new byte[] { 22, 88, 192, 255 }, app[(62 + (16 * 32 + 16) * 4)..][..4]);
        // Bitmap rows run bottom-up, so the first pixel is the lower-left corner.
        Assert.Equal(new byte[4], app[62..66]);
    }

    [Fact]
    public void TransferItemMeasuresAFileAndAFolder()
    {
        var dir = TestServer.LocalDir();
        var file = Path.Combine(dir, "a.bin");
        File.WriteAllBytes(file, new byte[1536]);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), new byte[10]);

        var single = new TransferItem(file);
        Assert.Equal(("a.bin", "Файл", 1536L), (single.Name, single.Kind, single.SizeBytes));
        Assert.Equal(TransferItem.Format(1536), single.SizeText);

        // A trailing separator must still yield the folder's own name.
        var folder = new TransferItem(dir + Path.DirectorySeparatorChar);
        Assert.True(folder.IsDirectory);
        Assert.Equal(Path.GetFileName(dir), folder.Name);
        // 1536 from a.bin plus 10 from sub/b.bin.
        Assert.Equal(1546L, folder.SizeBytes);
        Assert.StartsWith("2 файл(ов), ", folder.SizeText);

        var missing = new TransferItem(Path.Combine(dir, "none"));
        Assert.Equal((-1L, "—"), (missing.SizeBytes, missing.SizeText));
    }

    [Fact]
    public void HistoryMovesAnEntryToTheFrontAndKeepsTheLimit()
    {
        var settings = new AppSettings();
        var list = new ObservableCollection<string> { "a", "ls", "b", "ls" };
        // Both earlier "ls" entries collapse into one at the front.
        settings.PushHistory(list, "ls", 3);
        Assert.Equal(["ls", "a", "b"], list);
        settings.PushHistory(list, "  ", 3);
        Assert.Equal(["ls", "a", "b"], list);
        // Matching is case-sensitive, so "LS" is new and the limit of 3 drops "b".
        settings.PushHistory(list, "LS", 3);
        Assert.Equal(["LS", "ls", "a"], list);
    }
}
