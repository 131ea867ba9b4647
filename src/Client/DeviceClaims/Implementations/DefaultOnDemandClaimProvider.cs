/*
 * Answers on-demand claim queries about the local machine: file existence, size, timestamps,
 * version and SHA-512 hash, plus the names of running processes. Every file query first resolves
 * its path, replacing a leading "~/" with the user profile folder and expanding %NAME% environment
 * variable tokens. Service and registry queries return fixed negative or empty results here. They
 * are virtual, as are the process queries, so a subclass can supply platform-specific answers.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations;

public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
{
    private static string ResolveEnvironmentVariable(Match match)
    {
        return System.Environment.ExpandEnvironmentVariables(match.Value);
    }

    private string ResolvePath(string path)
    {
        // Only "~/" is expanded and the slash is kept: "~/a.txt" becomes the profile path followed
        // by "/a.txt", while a bare "~" is left alone.
        if (path.StartsWith("~/", System.StringComparison.InvariantCulture) && path.Length >= 1)
        {
            path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + path.Substring(1);
        }

        // Each %...% token is expanded on its own; ExpandEnvironmentVariables leaves a token
        // unchanged when its variable is not defined.
        Regex regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
        return regex.Replace(path, ResolveEnvironmentVariable);
    }

    private FileInfo ResolvedFileInfo(string filePath)
    {
        return new FileInfo(ResolvePath(filePath));
    }

    public long FileSize(string filePath)
    {
        FileInfo fileInfo = ResolvedFileInfo(filePath);
        if (fileInfo.Exists)
        {
            return fileInfo.Length;
        }

        // -1 tells a missing file apart from an existing empty one, whose size is 0.
        return -1;
    }

    public bool FileExists(string filePath)
    {
        return ResolvedFileInfo(filePath).Exists;
    }

    public System.DateTime FileCreated(string filePath)
    {
        return ResolvedFileInfo(filePath).CreationTimeUtc;
    }

    public System.DateTime FileUpdated(string filePath)
    {
        return ResolvedFileInfo(filePath).LastWriteTimeUtc;
    }

    public string FileVersion(string filePath)
    {
        // Unlike the other file queries, this does not check existence first; GetVersionInfo
        // throws FileNotFoundException for a missing file.
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
        return new System.Version(
            fileVersionInfo.FileMajorPart,
            fileVersionInfo.FileMinorPart,
            fileVersionInfo.FileBuildPart,
            fileVersionInfo.FilePrivatePart).ToString();
    }

    public string FileSHA512(string filePath)
    {
        if (!FileExists(filePath))
        {
            return null;
        }

        using (var sha512 = SHA512.Create())
        using (var stream = File.OpenRead(ResolvePath(filePath)))
        {
            // Gives 128 lowercase hex characters with the separators removed, for example "AB-CD"
            // becomes "abcd".
            return System.BitConverter.ToString(sha512.ComputeHash(stream)).Replace("-", "").ToLower();
        }
    }

    public virtual bool ProcessRunning(string processName)
    {
        return ProcessList().Contains(processName);
    }

    public virtual ComparableList ProcessList()
    {
        return new ComparableList(
            Process.GetProcesses().Select(p => 
            { 
                // Reading ProcessName can throw for a process that exited in the meantime; such
                // entries become null and are filtered out.
                try 
                { 
                    return p.ProcessName; 
                } 
                catch 
                { 
                    return null; 
                } 
            }).Where(p => p != null).ToList());
    }

    public virtual bool ServiceRunning(string serviceName)
    {
        return false;
    }

    public virtual ComparableList ServiceList()
    {
        return new ComparableList(new System.Collections.Generic.List<string>());
    }

    public virtual bool RegExists(string path)
    {
        return false;
    }

    public virtual string RegQuery(string path)
    {
        return null;
    }
}
