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

        // Runs before the watcher exists, so the folder is created and restricted even if watching
        // fails below.
        Apply();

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

    private void Apply()
    {
        // Watcher events arrive on thread-pool threads and can overlap, so runs are serialized
        // here.
        lock (Applying)
        {
            try
            {
                // This also recreates the folder after a Deleted or Renamed event, before owner
                // and permissions are set again.
                Directory.CreateDirectory(FolderPath);
                ChangeOwner(FolderPath);
                ChangePermission(FolderPath);
            }
            catch (Exception ex)
            {
                Log.Error("FolderPermissionManager[{0}]: Not able to set permissions of {1}: {2}", Name, FolderPath, ex.Message);
            }
        }
    }

    public void Dispose()
    {
        Watcher?.Dispose();
    }
}
