/*
 * Provides a per-user temporary folder under a configured root, plus disposable folders inside it.
 * The first call to GetTempPath or GetTempFileName runs a lock-guarded one-time setup: it builds
 * the folder path from the root and the current user name, creates the folder, runs chmod 1777 on
 * the root on macOS, hands the folder and the owner and permission callbacks to a
 * FolderPermissionManager, and empties the folder of old contents. After setup, TempFolder and
 * TempFolderWithSep are read without locking. TempDir builds on GetTempPath, creating a folder
 * that is deleted recursively on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;                 // File, Path
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using PixDefault;
using Torrario.Utilities;

namespace SecureTempManagement;

public static class SecureTempManager
{
    /// <summary>
    /// Set only at the end of setup, so a setup that throws leaves this false and the next call
    /// tries again.
    /// </summary>
    private static bool IsInitialized = false;

    private static FolderPermissionManager? TempFolderPermissionManager = null;

    private static string TempFolder { get; set; }
    private static string TempFolderWithSep { get; set; }

    private static object Initializing = new object();

    /// <summary>
    /// 安全なフォルダのパスを取得する。末尾に DirectorySeparatorChar を付与する。
    /// </summary>
    public static string GetTempPath()
    {
        InitializeIfNeeded(DefaultValues.TempPath);
        return TempFolderWithSep;
    }

    /// <summary>
    /// GetTempFilePath と同様、安全な一時ファイル名を生成して返す。
    /// </summary>
    /// <remarks>
    /// GetTempFilePath の場合は、Path.GetRandomFileName を参考に作成されたファイル名であるが
    /// こちらは、Path.GetTempFileName を参考に作成されたファイル名となる点が異なります。
    /// </remarks>
    public static string GetTempFileName()
    {
        InitializeIfNeeded(DefaultValues.TempPath);

        const int maxTries = 5;
        // Each try uses a new GUID, and CreateNew fails if the name already exists. Any exception
        // moves on to the next try, and after five failures an IOException is raised.
        for (int i = 0; i < maxTries; i++)
        {
            try
            {
                string path = Path.Combine(TempFolder, $"pixtmp-{Guid.NewGuid().ToString()}.tmp");
                // The file stays on disk, empty, and the caller gets its path and must delete it.
                using (FileStream fs = File.Open(path, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    fs.Close();
                    return path;
                }
            }
            catch // IOException 等
            {
            }
        }
        throw new IOException("Failed to create temp file");
    }

    internal static void InitializeIfNeeded(string? tempFolderRoot)
    {
        // The first check skips the lock once setup is done; the second, inside the lock, stops a
        // thread that waited from running setup again.
        if (IsInitialized) { return; }

        lock (Initializing)
        {
            if (IsInitialized) { return; }

            // TempPath の値が指定されていない場合はエラー

            if (string.IsNullOrEmpty(tempFolderRoot))
            {
                throw new ArgumentException("Missing temp folder root path", nameof(tempFolderRoot));
            }

            // カレントユーザー名

            string currentUsername;
            if (OperatingSystem.IsWindows())
            {
                currentUsername = WindowsIdentity.GetCurrent().Name;
            }
            else
            {
                currentUsername = Environment.UserName;
            }

            // フォルダを作成

            string tempFolder = Path.Combine(tempFolderRoot, currentUsername);
            // Both paths are stored before the folder is created, so they are set even if creation
            // fails, since that error is swallowed.
            TempFolder = tempFolder;
            TempFolderWithSep = $"{tempFolder}{Path.DirectorySeparatorChar}";

            try { Directory.CreateDirectory(TempFolder); } catch { }

            // macOS の場合は、保護をはずす。

            if (OperatingSystem.IsMacOS())
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "/bin/chmod";
                    p.StartInfo.ArgumentList.Add("1777");
                    // The mode is applied to the root, not the per-user folder: any user may
                    // create entries there, while the sticky bit limits deleting and renaming to
                    // each entry's owner.
                    p.StartInfo.ArgumentList.Add(tempFolderRoot);
                    p.StartInfo.UseShellExecute = false;
                    p.Start();
                    p.WaitForExit();
                }
            }

            // パーミッション変更管理クラスを初期化

            TempFolderPermissionManager = new FolderPermissionManager(
                    "Temp",
                    TempFolder,
                    ChangeFolderOwner,
                    ChangeFolderPermission
            );

            // フォルダ内から古いファイルを削除する

            DeleteDirectoryContents(new DirectoryInfo(TempFolder));

            // Reached only if every earlier step finished without throwing; the cleanup step
            // swallows its own errors.
            IsInitialized = true;
        }
    }

    /// <summary>
    /// ベースディレクトリ配下のディレクトリ、ファイルを再帰的に削除する。
    /// </summary>
    private static void DeleteDirectoryContents(DirectoryInfo baseDir)
    {
        try
        {
            // The first exception ends the sweep and is swallowed, so a locked file leaves the
            // rest of the tree in place and setup still continues.
            RecursiveDelete(baseDir, true);
        }
        catch { }
    }

    private static void RecursiveDelete(DirectoryInfo baseDir, bool isRootDir)
    {
        if (!baseDir.Exists)
        {
            return;
        }

        foreach (var dir in baseDir.EnumerateDirectories())
        {
            // ドライバキャッシュは除く
            if (isRootDir && dir.Name == "Torrario-drivercache") { continue; }
            // リンクやジャンクションはリンク自体のみ削除し、リンク先には入らない
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) { dir.Delete(); continue; }
            // Reparse points were removed just above without being entered, so only real
            // subfolders recurse here.
            RecursiveDelete(dir, false);
        }

        foreach (var file in baseDir.GetFiles())
        {
            // Clearing the read-only flag first lets Delete remove files marked read-only.
            file.IsReadOnly = false;
            file.Delete();
        }

        // The root folder itself is kept; only what it contains is removed.
        if (!isRootDir) baseDir.Delete();
    }

    /// <summary>
    /// フォルダオーナーを現在のユーザに変更する。
    /// </summary>
    private static void ChangeFolderOwner(string folderPath)
    {
        // On platforms other than macOS and Windows this method does nothing.
        if (OperatingSystem.IsMacOS())
        {
            string accountName = Environment.UserName;
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "/usr/sbin/chown";
                p.StartInfo.ArgumentList.Add("-R");
                p.StartInfo.ArgumentList.Add(accountName);
                p.StartInfo.ArgumentList.Add(folderPath);
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                // A non-zero exit code from chown is turned into an UnauthorizedAccessException.
                if (p.ExitCode != 0)
                {
                    throw new UnauthorizedAccessException($"{p.StartInfo.FileName} failed for {folderPath}");
                }
            }
        }
        else if (OperatingSystem.IsWindows())
        {
            SecurityIdentifier sid = WindowsIdentity.GetCurrent().User!;
            DirectorySecurity ds = new DirectorySecurity();
            ds.SetOwner(sid);
            new DirectoryInfo(folderPath).SetAccessControl(ds);
        }
    }

    /// <summary>
    /// フォルダのパーミッションを現在のユーザーの権限に変更する。
    /// </summary>
    private static void ChangeFolderPermission(string folderPath)
    {
        if (OperatingSystem.IsMacOS())
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "/bin/chmod";
                // Mode 700 gives the owner full rights and nobody else any; it is applied to this
                // folder only, not recursively.
                p.StartInfo.ArgumentList.Add("700");
                p.StartInfo.ArgumentList.Add(folderPath);
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new UnauthorizedAccessException($"{p.StartInfo.FileName} failed for {folderPath}");
                }
            }
        }
        else if (OperatingSystem.IsWindows())
        {
            SecurityIdentifier sid = WindowsIdentity.GetCurrent().User!;

            DirectorySecurity ds = new DirectorySecurity();

            // The single rule gives the current user full control, inherited by subfolders and
            // files.
            ds.AddAccessRule(
                new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                )
            );

            // Commit settings (inherited access rules are removed)
            ds.SetAccessRuleProtection(true, false);
            // With protection on and inherited rules not kept, the folder's access list ends up
            // holding only the rule added above.
            new DirectoryInfo(folderPath).SetAccessControl(ds);
        }
    }
}

public class TempDir : IDisposable
{
    public string DirPath;

    public TempDir(string folderPathRelativeToTemp, bool isAppendAdditionalRandomlyNamedFolder = true)
    {
        // If the relative path is rooted, Path.Combine returns it unchanged, so the folder then
        // lies outside the temp folder.
        string fullPath = Path.Combine(SecureTempManager.GetTempPath(), folderPathRelativeToTemp);

        if (isAppendAdditionalRandomlyNamedFolder)
        {
            // An extra random level, such as sub/abcd1234.xyz.temp, keeps two instances with the
            // same relative path apart.
            fullPath = Path.Combine(fullPath, Path.GetRandomFileName() + ".temp");
        }

        DirPath = fullPath;
        // Missing parent folders are created too; an existing folder is not an error.
        Directory.CreateDirectory(DirPath);
    }

    public string GetTempFilePath()
    {
        return GetTempFilePath("");
    }

    public string GetTempFilePath(string extension)
    {
        // No file is created here, only a name. The extension should include its dot, for example
        // ".png"; an empty extension keeps the bare random name.
        string fileName = Path.GetRandomFileName() + extension;
        return Path.Combine(DirPath, fileName);
    }

    public void Dispose()
    {
        try
        {
            // The whole tree is deleted, and failures are logged rather than thrown.
            if (Directory.Exists(DirPath))
            {
                Directory.Delete(DirPath, true);
            }
        }
        catch (Exception ex)
        {
            SimpleLog.Log.Error("Folder delete failed DirPath={0}, exception={1}", DirPath, ex.Message);
        }
    }
}
