/*
 * Filesystem helpers that avoid following symlinks or junctions when creating, copying, and
 * removing files and directories. Most operations log failures and continue rather than throw.
 * IsLink is the shared guard: directory creation, recursive copy, verified copy, and recursive
 * removal all consult it first. Also builds unique temp directories and a log zip archive whose
 * entries are grouped under per-source labels.
 */
using Shared.Debug;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        /// Returns true if the given directory is a symlink on linux and reparse point on windows.
        /// Returns false for invalid or non existing paths as well.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="checkParent">if true check the parent of the path as well</param>
        /// <returns></returns>
        public static bool IsLink(string path, bool checkParent = false)
        {
            bool result = false;

            try {
                result = (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;

                if (!result && checkParent) {
                    // The recursive call leaves checkParent false, so only the immediate parent is
                    // examined. A missing path throws FileNotFoundException or
                    // DirectoryNotFoundException, both IOExceptions, so it yields false.
                    result = IsLink(new FileInfo(path).Directory.FullName);
                }
            } catch (IOException) {
            }

            return result;
        }

        /// <summary>
        /// The link may be a file link or a directory link, so both deletions are tried and
        /// failures ignored; the non-recursive Directory.Delete fails on a real non-empty directory
        /// instead of removing its contents.
        /// </summary>
        public static void RemoveLinkMaybe(string path)
        {
            try {
                File.Delete(path);
            } catch { }

            try {
                Directory.Delete(path);
            } catch { }
        }

        /// <summary>
        /// Order matters: clear any link first, then a plain file occupying the path, then create;
        /// the final check throws if a link is still at the path.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            if (IsLink(path))
            {
                RemoveLinkMaybe(path);
            }

            if(File.Exists(path))
            {
                File.Delete(path);
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if(IsLink(path))
            {
                throw new IOException("Error creating dir: destination exists and is a junction");
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files; each recursion level re-checks its own
        /// target for a link. Per-file errors are logged and skipped, but errors listing sourceDir
        /// propagate.
        /// </summary>
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            // if target dir is link, bail
            if (IsLink(targetDir))
            {
                Log.Dump($"Error creating dir: destination exists and is a junction");
                return;
            }

            try {
                Directory.CreateDirectory(targetDir);
            } catch (Exception e) {
                Log.Dump($"Error creating dir '{e.Message}'");
                return;
            }

            foreach (string file in Directory.GetFiles(sourceDir)) {
                try {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }
                catch (Exception e) {
                    Log.Dump($"Error copying file '{e.Message}'");
                }
            }

            foreach (string directory in Directory.GetDirectories(sourceDir)) {
                string name = Path.GetFileName(directory);
                if (!string.IsNullOrEmpty(name)) {
                    CopyFiles(directory, Path.Combine(targetDir, name));
                }
            }
        }

        /// <summary>
        /// Checks both newPath and its parent directory for a link. File.Copy is called without
        /// overwrite, so an existing destination makes this return false.
        /// </summary>
        public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
        {
            if (IsLink(newPath, true))
            {
                Log.Warn($"Copy failure. Reason: destination dir/file is a junction");
                return false;
            }

            try {
                File.Copy(path, newPath);
            } catch (Exception e) {
                Log.Warn($"Copy failure. Reason: '{e.Message}.'");
                return false;
            }

            try {
                var newInfo = new FileInfo(newPath);
                var newFileLength = newInfo.Length;
                // Example: expectedSize 1024 with a copied length of 1000 logs a warning and
                // returns false, leaving the copied file in place.
                var validLength = newFileLength == expectedSize;
                if (newFileLength != expectedSize) {
                    Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{newFileLength}'");
                }

                return validLength;
            }
            catch (Exception e) {
                Log.Warn($"File info failure. Reason: '{e.Message}.'");
                return false;
            }
        }

        public static void RemoveFileIfExists(string path)
        {
            if (!File.Exists(path)) {
                Log.Debug($"Could not locate file in '{path}'.");
                return;
            }

            try {
                File.Delete(path);
            }
            catch (Exception e) {
                Log.Debug($"Could not remove file '{path}'. Reason: '{e.Message}'.");
            }
        }

        /// <summary>
        /// Constructing DirectoryInfo can throw for malformed paths; that and any other failure
        /// produce false.
        /// </summary>
        public static bool RemoveFilesInFolder(string folderName)
        {
            try {
                return RemoveFilesInFolder(new DirectoryInfo(folderName));
            } catch (Exception e) {
                Log.Debug($"Could not remove target directory '{folderName}' with reason: '{e.Message}'");
            }
            return false;
        }

        /// <summary>
        /// Empties the directory first, then deletes it recursively. The result is false if any
        /// file, subdirectory, or the final delete failed, including when the directory does not
        /// exist.
        /// </summary>
        public static bool RemoveFolder(string folderName, bool logFileErrors = false)
        {
            var dirInfo = new DirectoryInfo(folderName);
            var clean = RemoveFilesInFolder(dirInfo, logFileErrors);
            try {
                dirInfo.Delete(true);
            } catch (Exception e) {
                clean = false;
                if (logFileErrors) {
                    Log.Debug($"Could not remove target directory '{dirInfo.Name}' with reason: '{e.Message}'");
                }
            }
            return clean;
        }

        /// <summary>
        /// Returns false for a missing directory; for a link it returns true without touching
        /// anything, so the link target's contents are never deleted here.
        /// </summary>
        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
        {
            if (!dirInfo.Exists)
            {
                return false;
            }

            if(IsLink(dirInfo.FullName))
            {
                return true;
            }

            var clean = true;

            foreach (var file in dirInfo.GetFiles()) {
                try {
                    file.Delete();
                }
                catch (Exception e) {
                    clean = false;
                    if (logFileErrors) {
                        Log.Debug("Could not remove file " + file.Name + " with reason " + e.Message);
                    }
                }
            }

            foreach (var subDirInfo in dirInfo.GetDirectories()) {
                // RemoveFolder is evaluated before `&& clean` so every subdirectory is still
                // processed after an earlier failure; logFileErrors is not passed on to it.
                clean = RemoveFolder(subDirInfo.FullName) && clean;
                try {
                    // The Exists check is needed because RemoveFolder normally has already deleted
                    // the subdirectory.
                    if (Directory.Exists(subDirInfo.FullName)) subDirInfo.Delete();
                } catch (Exception e) {
                    clean = false;
                    if (logFileErrors) {
                        Log.Debug("Could not remove directory " + subDirInfo.Name + " with reason " + e.Message);
                    }
                }
            }

            return clean;
        }

        /// <summary>
        /// Finds the max version from a list of versions. Only the semantic version string is considered.
        /// </summary>
        /// <param name="directories"></param>
        /// <returns></returns>
        public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
        {
            System.Version maxVersion = null;
            DirectoryInfo maxVersionDir = null;
            foreach (var d in directories) {
                if (System.Version.TryParse(d.Name, out System.Version foundVersion)) {
                    // Version's comparison treats null as less than any version, so the first
                    // parsable name always seeds the maximum. Names need at least major.minor to
                    // parse: "1.9", "1.10", and "tmp" give "1.10" because components compare
                    // numerically. Ties keep the earlier directory.
                    if (foundVersion > maxVersion) {
                        maxVersion = foundVersion;
                        maxVersionDir = d;
                    }
                }
            }

            return maxVersionDir;
        }

        public static string CreateTempDirectory()
        {
            // Path.GetTempPath ends with a directory separator, so plain concatenation forms a
            // valid child path; the GUID keeps names unique.
            return Directory.CreateDirectory(Path.GetTempPath() + "evsatix_" + Guid.NewGuid().ToString()).FullName;
        }



        /// <summary>
        /// Each source is stored under its label folder; a directory contributes only its top-level
        /// files. The archive is disposed, which writes it out, before the path reaches the caller.
        /// </summary>
        public static string CreateTempZipFromPaths(IEnumerable<(string src, string label)> paths)
        {
            var tmpFileName = Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid().ToString() + ".zip";

            using (var zipStream = new FileStream(tmpFileName, FileMode.Create))
            using (var zipArchive = new ZipArchive(zipStream, ZipArchiveMode.Create)) {
                foreach (var pair in paths) {
                    var src = pair.src;
                    var label = pair.label;

                    try {
                        if (Directory.Exists(src)) {
                            AddDirectoryToZip(zipArchive, src, label);
                        } else if (File.Exists(src)) {
                            AddFileToZip(zipArchive, src, label);
                        } else {
                            Log.Info($"{src} does not exist and will not be included in log archive");
                        }
                    } catch (UnauthorizedAccessException e) {
                        // Only access errors on the existence checks reach here; per-file failures
                        // are caught and logged inside AddFileToZip.
                        Log.Error($"Failed to zip: {src}. {e.Message}");
                    }
                }

                return tmpFileName;
            }
        }

        private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
        {
            foreach (string file in Directory.GetFiles(directory)) {
                AddFileToZip(archive, file, label);
            }
        }

        private static void AddFileToZip(ZipArchive archive, string file, string label)
        {
            try {
                var fileName = Path.GetFileName(file);
                var entry = archive.CreateEntry(label + "/" + fileName);
                entry.LastWriteTime = File.GetLastWriteTime(file);
                // The upper 16 bits of the external attributes hold the Unix mode; octal 664
                // (decimal 436) gives rw-rw-r--.
                entry.ExternalAttributes |= Convert.ToInt32("664", 8) << 16; // chmod 664

                // FileShare.ReadWrite lets files that another process still has open for writing
                // be read.
                using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (var zipStream = entry.Open()) {
                        fileStream.CopyTo(zipStream);
                    }
                }
            } catch (Exception e) {
                Log.Warn($"Failed to add '{file}' to log archive: {e.Message}");
            }
        }
    }
}
