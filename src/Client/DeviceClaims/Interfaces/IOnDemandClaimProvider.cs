/*
 * Answers on-demand claim checks about the local machine through its files, processes, services
 * and registry. Each check takes a path, name or key and returns a typed value.
 */
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IOnDemandClaimProvider
{
    long FileSize(string path);
    bool FileExists(string path);
    DateTime FileCreated(string path);
    DateTime FileUpdated(string path);
    string FileVersion(string path);
    string FileSHA512(string path);
    bool ProcessRunning(string name);
    /// <summary>
    /// The list calls return ComparableList, while the single-name calls answer only whether that
    /// process or service is running.
    /// </summary>
    ComparableList ProcessList();
    bool ServiceRunning(string name);
    ComparableList ServiceList();
    bool RegExists(string key);
    string RegQuery(string key);
}
