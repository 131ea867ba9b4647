/*
 * Checks the Filesystem helpers inside a fresh directory per test, created by
 * Filesystem.CreateTempDirectory and deleted recursively by Dispose. Most tests are about how the
 * helpers treat symbolic links, files in the way and files that cannot be deleted. The rest cover
 * ordering by version and packaging labelled paths into a zip.
 */
using System.Diagnostics;
using System.IO.Compression;
using Shared.Utility;
using Xunit;

namespace Shared.Tests.Utility;

public class FilesystemTests : IDisposable
{
    private readonly string _root = Filesystem.CreateTempDirectory();

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void CreateDirectory_ReplacesAFileAndALink()
    {
        var file = Path.Combine(_root, "f");
        File.WriteAllText(file, "x");
        // A plain file at the path is replaced by a directory.
        Filesystem.CreateDirectory(file);
        Assert.True(Directory.Exists(file));

        var link = Path.Combine(_root, "l");
        // A symbolic link to a directory counts as a link. CreateDirectory replaces it with a real
        // directory instead of following it.
        Directory.CreateSymbolicLink(link, file);
        Assert.True(Filesystem.IsLink(link));
        Filesystem.CreateDirectory(link);
        Assert.False(Filesystem.IsLink(link));
    }

    [Fact]
    public void CopyFiles_CopiesRecursivelyAndRemoveFolderDeletes()
    {
        var source = Path.Combine(_root, "src");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "a");

        var target = Path.Combine(_root, "dst");
        Filesystem.CopyFiles(source, target);
        Assert.Equal("a", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));

        // RemoveFolder reports success with true, and the folder is gone afterwards.
        Assert.True(Filesystem.RemoveFolder(target));
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void RemoveFilesInFolder_EmptiesLaterFoldersAfterAFileThatStays()
    {
        var folder = Path.Combine(_root, "clear");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "a");
        var locked = Path.Combine(folder, "locked.txt");
        File.WriteAllText(locked, "x");
        // An immutable file cannot be deleted, not even by root.
        if (Process.Start("chattr", ["+i", locked]) is not { } chattr || !chattr.WaitForExit(5000) || chattr.ExitCode != 0)
        {
            return;
        }

        try
        {
            // The undeletable file makes the call return false, yet the sub folder is still
            // removed.
            Assert.False(Filesystem.RemoveFilesInFolder(folder));
            Assert.False(Directory.Exists(Path.Combine(folder, "sub")));
        }
        finally
        {
            // The flag is cleared in finally because Dispose could not delete the folder
            // otherwise.
            Process.Start("chattr", ["-i", locked]).WaitForExit();
        }
    }

    [Fact]
    public void CopyAndVerifySize_RefusesALinkDestination()
    {
        var source = Path.Combine(_root, "s.bin");
        File.WriteAllBytes(source, new byte[10]);
        // The size matches the 10 bytes written, so the copy succeeds.
        Assert.True(Filesystem.CopyAndVerifySize(source, Path.Combine(_root, "copy.bin"), 10));

        var link = Path.Combine(_root, "link.bin");
        // The link points to a file that does not exist, and the copy is refused because the
        // destination is a link.
        File.CreateSymbolicLink(link, Path.Combine(_root, "elsewhere.bin"));
        Assert.False(Filesystem.CopyAndVerifySize(source, link, 10));
    }

    [Fact]
    public void GetMaxVersionInDirs_ComparesVersionsNotText()
    {
        // Select is lazy, so the directories are created only as GetMaxVersionInDirs enumerates
        // them. A text comparison would rank 1.9.9 highest, but the version comparison picks 1.10,
        // and v2 is not chosen.
        var dirs = new[] { "1.2", "1.10", "1.9.9", "v2" }.Select(n => Directory.CreateDirectory(Path.Combine(_root, n)));

        Assert.Equal("1.10", Filesystem.GetMaxVersionInDirs(dirs).Name);
    }

    [Fact]
    public void CreateTempZipFromPaths_PutsTopLevelFilesUnderTheirLabel()
    {
        var logs = Path.Combine(_root, "logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "app.log"), "line");

        // Top-level files of logs go under the label application. The missing path adds no entries
        // and does not make the call fail.
        var zip = Filesystem.CreateTempZipFromPaths(new[] { (logs, "application"), (Path.Combine(_root, "missing"), "driver") });

        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(new[] { "application/app.log" }, archive.Entries.Select(e => e.FullName));
    }
}
