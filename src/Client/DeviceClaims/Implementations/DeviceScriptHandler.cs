/*
 * Manages device scripts in the configured scripts folder. CheckScripts compares local copies with
 * expected SHA-256 checksums and splits them into scripts to keep and scripts to download.
 * SaveScriptsAsync writes downloaded scripts and verifies them by reading them back.
 * RunDeviceScriptAsync runs a script once its path is known. Each kept or saved file stays open
 * read-only with read sharing in a shared list, which blocks other writers until CleanUp closes
 * them all. File names from both inputs are rejected when they resolve outside the scripts folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Log = Shared.Debug.Log;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Keyed by each handler's Extension exactly as given; two handlers with the same extension
    /// make the constructor throw from Dictionary.Add.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
    /// <summary>
    /// Open streams that keep verified scripts unchanged between checking or saving and running;
    /// CleanUp disposes them.
    /// </summary>
    private readonly List<FileStream> _lockedFiles = new List<FileStream>();

    public DeviceScriptHandler(
        ISettingsManager settingsManager, 
        List<ScriptExtensionHandler> extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();

        foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
        {
            _extensionHandlers.Add(handler.Extension, handler);
        }
    }

    public Dictionary<string, string> CheckScripts(
        List<Logic.Components.Controller.Contracts.DeviceScriptChecksumContract> scriptChecksums, 
        out Dictionary<string, string> scriptsAlreadyExist)
    {
        var mapOfScriptsToDownload = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();

        foreach (var script in scriptChecksums)
        {
            var scriptPath = Path.Combine(_settingsManager.ScriptsPath, script.Filename);
            // Path.Combine returns the file name alone when it is rooted, and ".." segments can
            // climb out, so the combined path is checked before any file access.
            if (!IsInsideScriptsPath(scriptPath))
            {
                Log.Warn($"Device script file name '{script.Filename}' points outside the scripts folder. Skipping it.");
                continue;
            }

            if (File.Exists(scriptPath))
            {
                // The stream is opened before hashing and kept open on a match, so the verified
                // file cannot be rewritten before it runs.
                FileStream fileStream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(fileStream);
                if (CalculateHashAndCompare(fileStream, script.ChecksumSha256))
                {
                    // Both result maps are keyed by script name; two entries with the same name
                    // make Add throw.
                    scriptsAlreadyExist.Add(script.Name, scriptPath);
                    continue; // no need to re-download the script
                }
                
                Log.Warn($"Checksum of local file '{script.Filename}' is invalid - trigger re-download");
                _lockedFiles.Remove(fileStream);
                fileStream.Close();  
            }
            
            mapOfScriptsToDownload.Add(script.Name, scriptPath);
        }
        
        return mapOfScriptsToDownload;
    }

    private bool IsInsideScriptsPath(string scriptPath)
    {
        var scriptsPath = _settingsManager.ScriptsPath;
        // An empty setting falls back to the current directory. The trailing separator makes the
        // prefix test match whole folder names: with base "/data/scripts/", "/data/scripts2/x" is
        // rejected while "/data/scripts/x" passes. The comparison is ordinal and case-sensitive.
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        return Path.GetFullPath(scriptPath).StartsWith(basePath, StringComparison.Ordinal);
    }

    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        using (var sha256 = SHA256.Create())
        {
            // Parses the expected checksum as hex, two characters per byte: "0aff" gives 0x0a and
            // 0xff. An odd length makes Substring throw on the last character, and a non-hex digit
            // makes Convert.ToByte throw.
            var scriptChecksumBytes = Enumerable.Range(0, scriptChecksum.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16)).ToArray();
            
            // Hashes from the stream's current position, which is the start for the freshly opened
            // stream; comparing bytes makes the expected hex case-insensitive.
            return sha256.ComputeHash(fileStream).SequenceEqual(scriptChecksumBytes);
        }
    }

    public Task SaveScriptsAsync(Task<List<Logic.Components.Controller.Contracts.DeviceScriptFileContract>> downloadTask)
    {
        // Runs once the download task completes in any state; a faulted or canceled download makes
        // Result throw, which faults the returned task.
        return downloadTask.ContinueWith((task) =>
        {
            try
            {
                var scripts = task.Result ?? new List<Logic.Components.Controller.Contracts.DeviceScriptFileContract>();

                foreach (var script in scripts)
                {
                    var scriptPath = Path.Combine(_settingsManager.ScriptsPath, script.Filename);
                    if (!IsInsideScriptsPath(scriptPath))
                    {
                        Log.Warn($"Device script '{script.Name}' has a file name outside the scripts folder. Skipping it.");
                        continue;
                    }

                    Log.Info($"Saving device script '{script.Name}' to '{scriptPath}'.");
                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    File.WriteAllBytes(scriptPath, script.File);
                    SetFilePermissions(scriptPath);

                    // The written file is read back through a stream that stays open with read
                    // sharing only, so the bytes checked here are the bytes that later run.
                    var fileStream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream);
                    
                    // A length mismatch or differing content both lead to the stream being closed
                    // and the file deleted.
                    if (fileStream.Length == script.File.Length)
                    {
                        var buffer = new byte[fileStream.Length];

                        fileStream.Read(buffer, 0, (int)fileStream.Length);
                        if (buffer.SequenceEqual(script.File))
                        {
                            continue;
                        }
                    }

                    Log.Warn($"Device script '{script.Name}' is tampered before execution. Skipping it.");
                    // The stream is disposed before File.Delete because an open handle without
                    // delete sharing blocks deletion on Windows.
                    fileStream.Dispose();
                    _lockedFiles.Remove(fileStream);
                    File.Delete(scriptPath);
                }
            }
            catch (IOException exception)
            {
                // Both blocks log the same way and rethrow, faulting the returned task; scripts
                // saved earlier in the loop stay on disk.
                Log.Warn($"Error during saving scripts. {exception.Message}");
                throw;
            }
            catch (SystemException exception)
            {
                Log.Warn($"Error during saving scripts. {exception.Message}");
                throw;
            }
        }, TaskScheduler.Default);
    }

    protected virtual void SetFilePermissions(string filePath)
    {
    }

    public Task<string> RunDeviceScriptAsync(
        Task<string> scriptDownloadTask,
        string args, int timeout, 
        CancellationToken cancellationToken)
    {
        // Runs even if the download failed. If cancellationToken is canceled before then, the
        // returned task is canceled without running. LongRunning hints at a dedicated thread,
        // since the body waits for the script process.
        return scriptDownloadTask.ContinueWith(_ =>
        {
            try
            {
                // Result of a failed download throws AggregateException, handled below by logging
                // its inner message and returning null.
                var filePath = scriptDownloadTask.Result;
                if (!File.Exists(filePath))
                {
                    Shared.Debug.Log.Warn($"Script file '{filePath}' doesn't exist.");
                    return null;
                }

                // Path.GetExtension keeps the dot, so handlers must register lowercase keys such
                // as ".sh"; without a matching handler, startInfo is passed on as null.
                var extension = Path.GetExtension(filePath)?.ToLower();
                ProcessStartInfo startInfo = null;
                if (extension != null && _extensionHandlers.ContainsKey(extension))
                {
                    startInfo = _extensionHandlers[extension].CreateProcessInfo(filePath, args);
                }

                return ProcessExecution.RunProcessAndGetOutput(filePath, args, startInfo, timeout, true);
            }
            catch (AggregateException e)
            {
                Log.Warn($"Script download failed. Reason: {e.InnerException?.Message}");
            }
            catch (Exception e)
            {
                Log.Error($"Unexpected error while running device script. {e}");
            }

            return null;
        }, cancellationToken, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
    }

    public void CleanUp()
    {
        // Closes every stream, releasing the locks taken in CheckScripts and SaveScriptsAsync.
        foreach (var fileStream in _lockedFiles)
        {
            fileStream.Dispose();
        }

        _lockedFiles.Clear();
    }
}
