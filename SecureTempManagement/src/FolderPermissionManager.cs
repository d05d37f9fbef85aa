using System;
using System.IO;
using SimpleLog;

namespace SecureTempManagement;

/// <summary>
/// Keeps a folder owned by and limited to the current user: applies owner and permissions at
/// once, and again whenever the folder is removed and made again, renamed or its security changes.
/// </summary>
public class FolderPermissionManager : IDisposable
{
    private readonly string Name;
    private readonly string FolderPath;
    private readonly Action<string> ChangeOwner;
    private readonly Action<string> ChangePermission;
    private readonly FileSystemWatcher? Watcher;
    private readonly object Applying = new object();

    public FolderPermissionManager(string name, string folderPath, Action<string> changeOwner, Action<string> changePermission)
    {
        Name = name;
        FolderPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        ChangeOwner = changeOwner;
        ChangePermission = changePermission;

        // A folder whose owner and permissions cannot be set to this user (e.g. one that another
        // user made first under a shared root) is not used.
        if (!Apply())
        {
            throw new UnauthorizedAccessException($"{Name}: not able to secure {FolderPath}");
        }

        try
        {
            Watcher = new FileSystemWatcher(Path.GetDirectoryName(FolderPath)!, Path.GetFileName(FolderPath));
            Watcher.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Security;
            Watcher.Created += (s, e) => Apply();
            Watcher.Changed += (s, e) => Apply();
            Watcher.Renamed += (s, e) => Apply();
            Watcher.Deleted += (s, e) => Apply();
            Watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.Error("FolderPermissionManager[{0}]: Not able to watch {1}: {2}", Name, FolderPath, ex.Message);
        }
    }

    private bool Apply()
    {
        lock (Applying)
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                ChangeOwner(FolderPath);
                ChangePermission(FolderPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("FolderPermissionManager[{0}]: Not able to set permissions of {1}: {2}", Name, FolderPath, ex.Message);
                return false;
            }
        }
    }

    public void Dispose()
    {
        Watcher?.Dispose();
    }
}
