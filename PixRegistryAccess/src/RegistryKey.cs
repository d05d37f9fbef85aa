using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PixRegistryAccess
{
    /// <summary>
    /// Provides access to the Windows Registry, including the local machine key and its related values
    /// </summary>
    public partial class RegistryKey : IDisposable
    {
        #region General
        [SupportedOSPlatform("macos")]
        private static object StorageFileLock = new object();

        /// <summary>
        /// Registry data file path in the macOS platform (v1)
        /// </summary>
        /// <remarks>
        /// In version 1 of our system, all values were stored in a single JSON file with a flat structure.
        /// From version 2 on, we emulate the registry structure with one folder per key and one file per value.
        /// </remarks>
        [SupportedOSPlatform("macos")]
        private const string StorageFilePathOld = "/Users/Shared/.Torrario.net/Registry.json";

        /// <summary>
        /// Registry data folder root path in the macOS platform (v2)
        /// </summary>
        [SupportedOSPlatform("macos")]
        private const string StoragePathRoot = "/Users/Shared/.Torrario.net/Configuration/Registry";

        /// <summary>
        /// Static factory method to retrieve a subkey, creating before if it does not exist
        /// </summary>
        /// <param name="subkey">Name of the key that is to be created or updated</param>
        /// <returns>The newly created or updated key</returns>
        public static RegistryKey LocalMachineOnly_CreateSubKey(string subkey)
        {
            if (OperatingSystem.IsWindows())
            {
                Microsoft.Win32.RegistryKey? WrappedRegKeyNullable = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subkey);
                if (WrappedRegKeyNullable == null)
                {
                    return null;
                }
                else
                {
                    return new RegistryKey(WrappedRegKeyNullable);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = "HKEY_LOCAL_MACHINE\\" + subkey;
                try
                {
                    lock (StorageFileLock)
                    {
                        Directory.CreateDirectory(System.IO.Path.Combine(StoragePathRoot, RealPath.Replace('\\', System.IO.Path.DirectorySeparatorChar)));
                    }
                }
                catch { }
                return new RegistryKey(RealPath);
            }
            else
                throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Static factory method to open a subkey as read-only, with the option to not check permissions
        /// </summary>
        /// <param name="name">Name or path of subkey to open. This string is not case-sensitive</param>
        /// <param name="writable">true if you need write access to the key</param>
        /// <returns>
        /// The subkey requested, or <c>null</c> if the operation failed.
        /// </returns>
        public static RegistryKey LocalMachineOnly_OpenSubKey(string name, bool writable = false)
        {
            if (OperatingSystem.IsWindows())
            {
                Microsoft.Win32.RegistryKey? WrappedRegKeyNullable = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name, writable);
                if (WrappedRegKeyNullable == null)
                {
                    return null;
                }
                else
                {
                    return new RegistryKey(WrappedRegKeyNullable);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = "HKEY_LOCAL_MACHINE\\" + name;
                if (!RegistryKey.PathExists(RealPath))
                {
                    return null;
                }
                return new RegistryKey(RealPath);
            }
            else
                throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Static factory method to open a subkey as read-only, setting permissions on new keys
        /// </summary>
        /// <param name="name">Name or path of subkey to open. This string is not case-sensitive</param>
        /// <param name="permissionCheck">One of the enumeration values that specifies whether the key should be opened for read or read/write access</param>
        /// <returns>
        /// The subkey requested, or <c>null</c> if the operation failed.
        /// </returns>
        public static RegistryKey LocalMachineOnly_OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            if (OperatingSystem.IsWindows())
            {
                Microsoft.Win32.RegistryKey? WrappedRegKeyNullable = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name, (Microsoft.Win32.RegistryKeyPermissionCheck)permissionCheck);
                if (WrappedRegKeyNullable == null)
                {
                    return null;
                }
                else
                {
                    return new RegistryKey(WrappedRegKeyNullable);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = "HKEY_LOCAL_MACHINE\\" + name;
                if (!RegistryKey.PathExists(RealPath))
                {
                    return null;
                }
                return new RegistryKey(RealPath);
            }
            else
                throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Wrapper for the Win32 RegistryKey (only valid on Windows platform)
        /// </summary>
        [SupportedOSPlatform("windows")]
        private Microsoft.Win32.RegistryKey? WrappedRegKey { get; set; }

        /// <summary>
        /// Construct a wrapper instance for the Win32 RegistryKey (only valid on Windows platform)
        /// </summary>
        /// <param name="wrappedRegKey">The wrapped Win32 RegistryKey instance</param>
        [SupportedOSPlatform("windows")]
        private RegistryKey(Microsoft.Win32.RegistryKey wrappedRegKey)
        {
            this.WrappedRegKey = wrappedRegKey;
        }

        /// <summary>
        /// Registry subkey path string; only valid on the macOS (new version 2 of our system)
        /// </summary>
        [SupportedOSPlatform("macos")]
        private string? Path { get; set; }

        /// <summary>
        /// Construct a wrapper instance for registry emulation (only valid on macOS platform)
        /// </summary>
        /// <param name="registryPath">Emulated Win32 registry key name/path (but stored in UNIX way)</param>
        [SupportedOSPlatform("macos")]
        private RegistryKey(string registryPath)
        {
            this.Path = registryPath;
        }

        /// <summary>
        /// Indicate if there exists data in the old format that can be migrated to the new registry system; only valid on macOS platform
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static bool CanMigrateFromOldRegistry()
        {
            return File.Exists(RegistryKey.StorageFilePathOld);
        }

        /// <summary>
        /// Import registry keys from the old file format into the system; only valid on macOS platform
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static bool MigrateFromOldRegistry()
        {
            try
            {
                if (!File.Exists(RegistryKey.StorageFilePathOld))
                {
                    return true;
                }
                RegistryDataOld RegistryData = Newtonsoft.Json.JsonConvert.DeserializeObject <RegistryKey.RegistryDataOld>(File.ReadAllText(RegistryKey.StorageFilePathOld));
                foreach (KeyValuePair<string, RegistryDataOld.ValueDesc> Settings in RegistryData.Values)
                {
                    int TheLastSlash = Settings.Key.LastIndexOf('\\');
                    if (TheLastSlash >= 0)
                    {
                        string TheNewPath = Settings.Key.Substring(0, TheLastSlash);
                        string TheNewKey = Settings.Key.Substring(TheLastSlash + 1);
                        if (!System.String.IsNullOrEmpty(TheNewPath) && !System.String.IsNullOrEmpty(TheNewKey))
                        {
                            using (RegistryKey? NewRegistry = Registry.LocalMachine.CreateSubKey(TheNewPath))
                            {
                                switch (Settings.Value.Kind)
                                {
                                    case RegistryValueKind.String:
                                        NewRegistry.SetValue(TheNewKey, Settings.Value.Value);
                                        break;
                                    case RegistryValueKind.MultiString:
                                        NewRegistry.SetValue(TheNewKey, RegistryKey.DecodeMultiString(Settings.Value.Value));
                                        break;
                                    case RegistryValueKind.Binary:
                                        NewRegistry.SetValue(TheNewKey, System.Convert.FromBase64String(Settings.Value.Value));
                                        break;
                                    case RegistryValueKind.DWord:
                                        NewRegistry.SetValue(TheNewKey, System.Convert.ToInt32(Settings.Value.Value));
                                        break;
                                    case RegistryValueKind.QWord:
                                        NewRegistry.SetValue(TheNewKey, System.Convert.ToInt64(Settings.Value.Value));
                                        break;
                                    case RegistryValueKind.None:
                                    case RegistryValueKind.ExpandString:
                                    case RegistryValueKind.Unknown:
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }

                // Delete the old file
                File.Delete(RegistryKey.StorageFilePathOld);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Decode a base64 binary string to a C# string array
        /// </summary>
        /// <param name="value">Base64 encoded string value that contains 0-delimited strings</param>
        /// <returns>C# string array</returns>
        private static string[] DecodeMultiString(string value)
        {
            // Validate the input; invalid base64 produces an exception
            var decodeBytes = Convert.FromBase64String(value);
            string decodeString = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
            if (String.IsNullOrEmpty(decodeString))
            {
                return new string[0];
            }

            return decodeString.Split('\0');
        }

        /// <summary>
        /// Encode a C# string array to a base64 binary string
        /// </summary>
        /// <param name="value">C# string array</param>
        /// <returns>Base64 encoded string value that contains 0-delimited strings</returns>
        private static string EncodeMultiString(string[] value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(String.Join('\0', value)));
        }
        #endregion

        #region Public API (Registry Wrappers)
        public string Name
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return this.WrappedRegKey.Name;
                }
                else if (OperatingSystem.IsMacOS())
                {
                    return this.Path;
                }
                else
                {
                    throw new PlatformNotSupportedException();
                }
            }
            protected set
            {
            }
        }


        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <param name="name">Name of value to retrieve</param>
        /// <returns>Retrieved value</returns>
        public object GetValue(string name)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    return null;
                }
                else
                {
                    return this.WrappedRegKey.GetValue(name);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (StorageFileLock)
                    {
                        var FileContents = File.ReadAllText(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), (name ?? "_Default_") + ".json"));
                        RegistryValueDesc RegistryValueObject = Newtonsoft.Json.JsonConvert.DeserializeObject<RegistryValueDesc>(FileContents);
                        switch (RegistryValueObject.Kind)
                        {
                            case RegistryValueKind.String:
                                return RegistryValueObject.Value;
                            case RegistryValueKind.MultiString:
                                return DecodeMultiString(RegistryValueObject.Value);
                            case RegistryValueKind.Binary:
                                return System.Convert.FromBase64String(RegistryValueObject.Value);
                            case RegistryValueKind.DWord:
                                return System.Convert.ToInt32(RegistryValueObject.Value);
                            case RegistryValueKind.QWord:
                                return System.Convert.ToInt64(RegistryValueObject.Value);
                            case RegistryValueKind.None:
                            case RegistryValueKind.Unknown:
                            case RegistryValueKind.ExpandString:
                            default:
                                throw new NotImplementedException("Support for the required registry value type is not implemented");
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }
                return null;
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <param name="name">Name of value to retrieve</param>
        /// <param name="defaultValue">Value of the name parameter is not found.</param>
        /// <returns>
        /// <c>NULL</c> if the name/value pair does not exist in the registry or the value.
        /// </returns>
        public object GetValue(string name, object defaultValue)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    return null;
                }
                else
                {
                    return this.WrappedRegKey.GetValue(name, defaultValue);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var Result = GetValue(name);
                if (Result == null)
                {
                    return defaultValue;
                }
                else
                {
                    return Result;
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Sets the specified name/value pair.
        /// </summary>
        /// <param name="name">Name of value to store.</param>
        /// <param name="value">Data to store.</param>
        /// <returns>Nothing</returns>
        /// <remarks>
        /// Strings will be stored as <c>RegistryValueKind.String</c>
        /// Value of type string[] will be stored as <c>RegistryValueKind.MultiString</c>
        /// Value of type byte, sbyte, short, ushort, int or uint be stored as <c>RegistryValueKind.DWord</c>
        /// Value of type long or ulong be stored as <c>RegistryValueKind.QWord</c>
        /// </remarks>
        public void SetValue(string name, object value)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    this.WrappedRegKey.SetValue(name, value);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                if (value is String Value_String)
                {
                    SetValue(name, value, RegistryValueKind.String);
                }
                else if (value is String[] Value_StringMulti)
                {
                    SetValue(name, value, RegistryValueKind.MultiString);
                }
                else if (value is Byte || value is sbyte || value is Int16 || value is UInt16 || value is Int32 || value is UInt32)
                {
                    SetValue(name, value, RegistryValueKind.DWord);
                }
                else if (value is Int64 || value is UInt64)
                {
                    SetValue(name, value, RegistryValueKind.QWord);
                }
                else
                {
                    throw new NotSupportedException("Variable type is not supported");
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Sets the specified name/value pair, using the specified registry data type.
        /// </summary>
        /// <param name="name">Name of value to store</param>
        /// <param name="value">Data to store</param>
        /// <param name="valueKind">Registry data type to use when storing data</param>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    this.WrappedRegKey.SetValue(name, value, (Microsoft.Win32.RegistryValueKind)valueKind);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (StorageFileLock)
                    {
                        string StorageFilePath = System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), (name ?? "_Default_") + ".json");
                        RegistryValueDesc RegistryValueObject;
                        switch (valueKind)
                        {
                            case RegistryValueKind.String:
                                RegistryValueObject = new RegistryValueDesc(value.ToString(), valueKind);
                                break;
                            case RegistryValueKind.MultiString:
                                RegistryValueObject = new RegistryValueDesc(EncodeMultiString(value as string[]), valueKind);
                                break;
                            case RegistryValueKind.Binary:
                                RegistryValueObject = new RegistryValueDesc(Convert.ToBase64String(value as byte[]), valueKind);
                                break;
                            case RegistryValueKind.DWord:
                            case RegistryValueKind.QWord:
                                RegistryValueObject = new RegistryValueDesc(value.ToString(), valueKind);
                                break;
                            case RegistryValueKind.None:
                            case RegistryValueKind.Unknown:
                            case RegistryValueKind.ExpandString:
                            default:
                                throw new NotImplementedException("Support for the required registry value type is not implemented");
                        }
                        File.WriteAllText(StorageFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(RegistryValueObject));
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch (NotImplementedException) { throw; }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="name">The name of the value to delete</param>
        public void DeleteValue(string name)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    this.WrappedRegKey.DeleteValue(name);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (StorageFileLock)
                    {
                        string StorageFilePath = System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), (name ?? "_Default_") + ".json");
                        if (File.Exists(StorageFilePath))
                        {
                            File.Delete(StorageFilePath);
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Deletes the specified subkey.
        /// </summary>
        /// <param name="subkey">The subkey to delete. This string is not case-sensitive</param>
        public void DeleteSubKey(string subkey)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    this.WrappedRegKey.DeleteSubKey(subkey);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                DeleteSubKeyTree(subkey);
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Recursively deletes a subkey and any child subkeys
        /// </summary>
        /// <param name="subkey">The subkey to delete. This string is not case-sensitive</param>
        public void DeleteSubKeyTree(string subkey)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    this.WrappedRegKey.DeleteSubKeyTree(subkey);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (StorageFileLock)
                    {
                        Directory.Delete(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), subkey.Replace('\\', System.IO.Path.DirectorySeparatorChar)), true);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Creates a new subkey or opens an existing subkey for write access.
        /// </summary>
        /// <param name="subkey">Name or path of subkey to create. This string is not case-sensitive</param>
        /// <returns>The newly created subkey; <c>null</c> if the operation failed</returns>
        public RegistryKey CreateSubKey(string subkey)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    return new RegistryKey(this.WrappedRegKey.CreateSubKey(subkey));
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = this.Path + "\\" + subkey;
                RealPath = RealPath.Replace("\\\\", "\\");
                try
                {
                    lock (StorageFileLock)
                    {
                        Directory.CreateDirectory(System.IO.Path.Combine(StoragePathRoot, RealPath.Replace('\\', System.IO.Path.DirectorySeparatorChar)));
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                return new RegistryKey(RealPath);
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Retrieves a subkey as read-only.
        /// </summary>
        /// <param name="subkey">Name or path of subkey to open. This string is not case-sensitive</param>
        /// <returns>
        /// The subkey requested, or <c>null</c> if the operation failed.
        /// </returns>
        public RegistryKey OpenSubKey(string subkey)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    Microsoft.Win32.RegistryKey? WrappedSubKeyNullable = this.WrappedRegKey.OpenSubKey(subkey);
                    return WrappedSubKeyNullable == null ? null : new RegistryKey(WrappedSubKeyNullable);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = this.Path + @"\" + subkey;
                RealPath = RealPath.Replace(@"\\", @"\");
                lock (StorageFileLock)
                {
                    if (Directory.Exists(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), subkey.Replace('\\', System.IO.Path.DirectorySeparatorChar))))
                    {
                        return new RegistryKey(RealPath);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Retrieves a subkey with the specified write permissions.
        /// </summary>
        /// <param name="subkey">Name or path of subkey to open. This string is not case-sensitive</param>
        /// <param name="writable">true if you need write access to the key</param>
        /// <returns>
        /// The subkey requested, or <c>null</c> if the operation failed.
        /// </returns>
        public RegistryKey OpenSubKey(string subkey, bool writable)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    Microsoft.Win32.RegistryKey? WrappedSubKeyNullable = this.WrappedRegKey.OpenSubKey(subkey, writable);
                    return WrappedSubKeyNullable == null ? null : new RegistryKey(WrappedSubKeyNullable);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                string RealPath = this.Path + @"\" + subkey;
                RealPath = RealPath.Replace(@"\\", @"\");
                lock (StorageFileLock)
                {
                    if (Directory.Exists(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), subkey.Replace('\\', System.IO.Path.DirectorySeparatorChar))))
                    {
                        return new RegistryKey(RealPath);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Retrieves an array of strings containing all the value names.
        /// </summary>
        /// <returns>
        /// An array of strings that contains the value names for the current key;
        /// otherwise, an empty array if there are no value names.
        /// </returns>
        public string[] GetValueNames()
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    return this.WrappedRegKey.GetValueNames();
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var Result = new List<string>();
                try
                {
                    lock (StorageFileLock)
                    {
                        var Files = Directory.EnumerateFiles(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar)), "*.json");
                        foreach (string Entry in Files)
                        {
                            if (Entry.EndsWith(".json"))
                            {
                                string FileName = System.IO.Path.GetFileNameWithoutExtension(Entry);
                                if (FileName != "_Default_")
                                {
                                    Result.Add(FileName);
                                }
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }

                return Result.ToArray();
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Retrieves an array of strings that contains all subkey names.
        /// </summary>
        /// <returns>
        /// An array of strings that contains the subkey names for the current key;
        /// otherwise, an empty array if there are no subkeys.
        /// </returns>
        public string[] GetSubKeyNames()
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    return WrappedRegKey.GetSubKeyNames();
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var Result = new List<string>();
                try
                {
                    lock (StorageFileLock)
                    {
                        string[] Directories = Directory.EnumerateDirectories(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar))).ToArray();
                        foreach (var Entry in Directories)
                        {
                            string DirectoryName = System.IO.Path.GetFileName(Entry);
                            Result.Add(DirectoryName);
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }

                return Result.ToArray();
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Indicate if the path exists
        /// </summary>
        /// <param name="Path">Path to check</param>
        [SupportedOSPlatform("macos")]
        public static bool PathExists(string Path)
        {
            return Directory.Exists(System.IO.Path.Combine(StoragePathRoot, Path.Replace('\\', System.IO.Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Gets the number of subkeys contained in the registry key.
        /// </summary>
        public int SubKeyCount
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    if (this.WrappedRegKey == null)
                    {
                        throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                    }
                    else
                    {
                        return this.WrappedRegKey.SubKeyCount;
                    }
                }
                else if (OperatingSystem.IsMacOS())
                {
                    return this.GetSubKeyNames().Count();
                }
                else
                {
                    throw new PlatformNotSupportedException();
                }
            }
        }

        /// <summary>
        /// Retrieves the registry data type for the value association with the specified name.
        /// </summary>
        /// <param name="name">Name of value whose registry data type is to be retrieved</param>
        /// <returns>
        /// The registry data type of the value associated with name.
        /// </returns>
        public RegistryValueKind GetValueKind(string name)
        {
            if (OperatingSystem.IsWindows())
            {
                if (this.WrappedRegKey == null)
                {
                    throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
                }
                else
                {
                    return (RegistryValueKind)this.WrappedRegKey.GetValueKind(name);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (StorageFileLock)
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<RegistryValueDesc>(File.ReadAllText(System.IO.Path.Combine(StoragePathRoot, this.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), (name ?? "_Default_") + ".json"))).Kind;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new System.Security.SecurityException("No access to the given key", ex);
                }
                catch { }
                return RegistryValueKind.None;
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Verify if selected ACL rules are in canonical form
        /// </summary>
        /// <returns>
        /// <c>true</c> if this ACL entries are in canonical order within the DACL, <c>false</c> if not.
        /// </returns>
        [SupportedOSPlatform("windows")]
        public bool AreAllACLRulesCanonical()
        {
            if (this.WrappedRegKey == null)
            {
                throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
            }

            var rs = WrappedRegKey.GetAccessControl(System.Security.AccessControl.AccessControlSections.All);
            if (!rs.AreAccessRulesCanonical) { return false; }
            if (!rs.AreAuditRulesCanonical) { return false; }
            return true;
        }

        /// <summary>
        /// Grant full control of this key to everyone (world SID)
        /// </summary>
        [SupportedOSPlatform("windows")]
        public void AllowRegistryAccessToWorld()
        {
            if (this.WrappedRegKey == null)
            {
                throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
            }
            System.Security.Principal.NTAccount? EveryoneNTAccount = (new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null)).Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount;

            System.Security.AccessControl.RegistrySecurity? RegistrySecurity = null;
            System.Security.AccessControl.RegistryAccessRule? RegistryAccessRule = null;
            RegistrySecurity = WrappedRegKey.GetAccessControl(System.Security.AccessControl.AccessControlSections.All);
            RegistryAccessRule = new System.Security.AccessControl.RegistryAccessRule(EveryoneNTAccount.ToString(), System.Security.AccessControl.RegistryRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow);
            RegistrySecurity.AddAccessRule(RegistryAccessRule);
            WrappedRegKey.SetAccessControl(RegistrySecurity);
        }

        /// <summary>
        /// Applies Windows access control security to an existing registry key.
        /// </summary>
        /// <param name="rs">
        /// The access control to apply to the current subkey.</param>
        [SupportedOSPlatform("windows")]
        public void SetAccessControl(System.Security.AccessControl.RegistrySecurity rs)
        {
            if (this.WrappedRegKey == null)
            {
                throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
            }
            WrappedRegKey.SetAccessControl(rs);
        }

        /// <summary>
        /// Retrieves the Windows access control security for the current registry key.
        /// </summary>
        /// <returns>
        /// A <see cref="System.Security.AccessControl.RegistrySecurity"/> object that represents the
        /// Windows access control security for the current registry key.
        /// </returns>
        [SupportedOSPlatform("windows")]
        public System.Security.AccessControl.RegistrySecurity GetAccessControl()
        {
            if (this.WrappedRegKey == null)
            {
                throw new InvalidOperationException("Wrapped Win32 RegistryKey is not available");
            }
            return WrappedRegKey.GetAccessControl();
        }

        /// <summary>
        /// Closes this key and releases its resources.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="RegistryKey"/> class.
        /// </summary>
        public void Dispose()
        {
            if (OperatingSystem.IsWindows() && this.WrappedRegKey != null)
            {
                this.WrappedRegKey.Dispose();
                this.WrappedRegKey = null;
            }
        }
        #endregion
    }
}
