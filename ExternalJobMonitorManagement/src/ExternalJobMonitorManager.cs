/*
 * Discovers external job monitor plugins from DLL paths listed as values under a registry key,
 * loads each one only if its Authenticode signature is valid and its signing certificate matches a
 * fixed thumbprint, and keeps each initialized monitor in a shared static dictionary keyed by the
 * name the monitor reports. Initialize must run first to fill that dictionary; Examine then offers
 * each print job to every monitor and returns a map of monitor name to the job ID the monitor
 * assigned. That map is what the later OnPrint* notifications take, so each event reaches only the
 * monitors that claimed the job. Uninitialize shuts all monitors down and empties the dictionary.
 */
using JobInformation;
using PeNet;
using PeNet.FileParser;
using Torrario.ExternalJobMonitor;
using PixDefault;
using PixRegistryAccess;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography.X509Certificates;

namespace ExternalJobMonitorManagement;

public static class ExternalJobMonitorManager
{
    /// <summary>
    /// Memory-maps the file, parses it as a PE image and accepts it only when all three checks
    /// pass: Authenticode info is present, the signature validates, and the signing certificate's
    /// thumbprint equals the expected string exactly. A parse failure or any failed check returns
    /// false and logs at debug level. Exceptions from opening the file are not caught here; they
    /// reach the try/catch in Initialize.
    /// </summary>
    private static bool IsDLLSignedProperly(string pluginFilePath)
    {
        bool retVal = false;
        using (var peFileParser = new MMFile(pluginFilePath))
        {
            if (PeFile.TryParse(peFileParser, out PeFile? pe) && pe != null)
            {
                if (pe.AuthenticodeInfo != null && pe.HasValidAuthenticodeSignature
                    && pe.AuthenticodeInfo?.SigningCertificate?.Thumbprint == "8C820B378EC17E8F52D7752C2BFF70DE886A4721")
                {
                    retVal = true;
                }
                else
                {
                    Log.Debug("ExternalJobMonitorManager: IsDLLSignedProperly, DLL is not trusted.");
                }
            }
            else
            {
                Log.Debug("ExternalJobMonitorManager: IsDLLSignedProperly, Failed to parse DLL.");
            }
        }
        return retVal;
    }

    public static void Initialize()
    {
        // The set ignores case, so two registry values naming the same path in different casing
        // are probed only once.
        HashSet<string> pluginSet = new(StringComparer.InvariantCultureIgnoreCase);

        RegistryKey? registryKey = null;
        try
        {
            // The key is opened read-only. If it is missing, the set stays empty and Initialize
            // returns without loading anything.
            registryKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegEJMPath, false);
            if (registryKey != null)
            {
                string[] names = registryKey.GetValueNames();
                foreach (string name in names)
                {
                    string? value = (string?)registryKey.GetValue(name);
                    // Null and empty values are skipped, so a value with no data can never turn
                    // into a plugin path.
                    if (!string.IsNullOrEmpty(value))
                    {
                        pluginSet.Add(value);
                    }
                }
            }
        }
        finally
        {
            // Check if we have an open registry key and close it.
            registryKey?.Close();
        }
        if (pluginSet.Count <= 0)
        {
            return;
        }
        // There are some plugins defined in the registry.
        foreach (string pluginName in pluginSet)
        {
            bool pluginAccepted = false;
            AssemblyLoadContext? pluginLoadContext = null;

            try
            {
                Log.Debug("ExternalJobMonitorManager: Probing plugin '{0}'", pluginName);
                // A relative path is resolved against the process's current directory. The
                // signature check and the load context both use this full path, so the file that
                // was checked is the file that gets loaded.
                string pluginPath = Path.GetFullPath(pluginName);
                if (!IsDLLSignedProperly(pluginPath))
                {
                    Log.Warning("ExternalJobMonitorManager: Plugin '{0}' is not trusted, it won't be used.", pluginName);
                }
                else
                {
                    // Each plugin gets its own load context, with dependencies resolved relative
                    // to the plugin's location, so plugins do not share dependency versions with
                    // each other or with the host.
                    pluginLoadContext = new PluginLoadContext(pluginPath);
                    // The assembly name is taken from the file name without its extension. For
                    // example, C:\Plugins\Foo.dll loads the assembly named Foo, which the context
                    // resolves back to that file through its resolver.
                    Assembly pluginAssembly = pluginLoadContext.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(pluginPath)));

                    if (pluginAssembly != null)
                    {
                        foreach (Type type in pluginAssembly.GetTypes())
                        {
                            // Only concrete types implementing the monitor interface are
                            // instantiated. Creating an instance needs a public parameterless
                            // constructor; otherwise the exception is caught below and the whole
                            // plugin is rejected.
                            if (typeof(IExternalJobMonitor).IsAssignableFrom(type) && !type.IsAbstract)
                            {
                                Log.Debug("ExternalJobMonitorManager: Creating instance of class '{0}'", type.FullName ?? "Unknown");
                                IExternalJobMonitor? instance = Activator.CreateInstance(type) as IExternalJobMonitor;
                                if (instance is not null)
                                {
                                    Log.Debug("ExternalJobMonitorManager: Initializing class '{0}'", type.FullName ?? "Unknown");
                                    if (!instance.Initialize())
                                    {
                                        Log.Warning("ExternalJobMonitorManager: External job monitor failed to initialize");
                                        instance = null;
                                        // If a type fails Initialize, the loop moves on to the
                                        // next matching type in the same assembly, so a later type
                                        // can still be accepted.
                                        continue;
                                    }
                                    else
                                    {
                                        string name = "Unknown";
                                        string version = "";
                                        instance.GetExternalJobMonitorInfo(out name, out version);
                                        Log.Info("ExternalJobMonitorManager: Using external job monitor '{0}' : {1}", name, version);
                                        // The monitor is registered under the name it reports
                                        // about itself, not the file name. A later plugin that
                                        // reports the same name replaces the earlier entry.
                                        externalJobMonitors[name] = instance;
                                        pluginAccepted = true;
                                        // Only the first type that initializes successfully is
                                        // used from each assembly; any remaining types are not
                                        // examined.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("ExternalJobMonitorManager: Caught exception while dealing with plugin '{0}'", pluginName);
                Log.Warning("ExternalJobMonitorManager: Exception:", ex);
            }

            // Reached both when the plugin was rejected and when probing threw. The load context
            // is non-null only if the signature check passed.
            if (!pluginAccepted)
            {
                Log.Debug("ExternalJobMonitorManager: Not using it, cleaning up after probe of '{0}'", pluginName);
                // Clean up, in case the job monitor is not used.
                try
                {
                    if (pluginLoadContext != null)
                    {
                        // Any exception from unloading is logged and the loop continues with the
                        // next plugin.
                        pluginLoadContext.Unload();
                        // Prepare for GC:
                        pluginLoadContext = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("ExternalJobMonitorManager: Caught exception while cleaning up:", ex);
                }
            }
        }
    }

    public static void Uninitialize()
    {
        // Each monitor's Shutdown runs in its own try/catch, so one failing monitor does not stop
        // the others from shutting down.
        foreach (var jobMonitor in externalJobMonitors)
        {
            var instance = jobMonitor.Value;
            try
            {
                if (instance is not null)
                {
                    Log.Debug("ExternalJobMonitorManager: Shutting down external job monitor '{0}'", jobMonitor.Key);
                    instance.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Log.Warning("ExternalJobMonitorManager: Caught exception while shutting down external job monitor", ex);
            }
        }
        // Clearing the dictionary makes Examine and the notification methods do nothing until
        // Initialize runs again.
        externalJobMonitors.Clear();
    }

    public static Dictionary<string, string> Examine(ref JobInfo jobInfo, string queueName)
    {
        // The result maps monitor name to the ID that monitor returned. Monitors that return null
        // or empty do not appear, and an empty result means no monitor claimed the job.
        Dictionary<string, string> monitorIds = [];
        foreach (var jobMonitor in externalJobMonitors)
        {
            string? monitorId = null;
            IExternalJobMonitor? instance = jobMonitor.Value;
            string externalJobMonitorName = jobMonitor.Key;
            if (instance is not null)
            {
                try
                {
                    Log.Debug("ExternalJobMonitorManager: Examine job with monitor '{0}'", externalJobMonitorName);
                    // A fresh copy is built from jobInfo on each pass, so changes accepted from an
                    // earlier monitor are visible to later ones. For example, if the first monitor
                    // renames the job to "A", the second monitor sees "A".
                    IExternalJobMonitor.JobInfo externalJobInfo = new IExternalJobMonitor.JobInfo();
                    externalJobInfo.PrintQueueName = queueName ?? string.Empty;
                    externalJobInfo.JobName = jobInfo.jobName;
                    externalJobInfo.DocumentName = jobInfo.documentName;
                    externalJobInfo.RequestingUserName = jobInfo.tenantUserId;
                    monitorId = instance.ExamineJob(ref externalJobInfo);
                    // Changes a monitor makes to the job name, document name or user are copied
                    // back only when it also returns an ID. Edits from a monitor that declines the
                    // job are discarded.
                    if (!string.IsNullOrEmpty(monitorId))
                    {
                        Log.Debug("ExternalJobMonitorManager: Monitor '{0}' returned ID [{1}]", externalJobMonitorName, monitorId);
                        if (externalJobInfo.JobName != jobInfo.jobName)
                        {
                            Log.Debug("ExternalJobMonitorManager: Monitor '{0}' updated JobName to '{1}'", externalJobMonitorName, externalJobInfo.JobName);
                            // jobInfo is passed by ref, so these writes reach the caller's job
                            // record.
                            jobInfo.jobName = externalJobInfo.JobName;
                        }
                        if (externalJobInfo.DocumentName != jobInfo.documentName)
                        {
                            Log.Debug("ExternalJobMonitorManager: Monitor '{0}' updated DocumentName to '{1}'", externalJobMonitorName, externalJobInfo.DocumentName);
                            jobInfo.documentName = externalJobInfo.DocumentName;
                        }
                        if (externalJobInfo.RequestingUserName != jobInfo.tenantUserId)
                        {
                            Log.Debug("ExternalJobMonitorManager: Monitor '{0}' updated RequestingUserName to '{1}'", externalJobMonitorName, externalJobInfo.RequestingUserName);
                            jobInfo.tenantUserId = externalJobInfo.RequestingUserName;
                        }
                        monitorIds[externalJobMonitorName] = monitorId;
                    }
                }
                catch (Exception ex)
                {
                    // If ExamineJob throws, no ID is recorded for that monitor, and the remaining
                    // monitors are still asked.
                    Log.Error("ExternalJobMonitorManager: Examine, Caught exception", ex);
                }
            }
        }
        return monitorIds;
    }

    public static void OnPrintJobDeleted(Dictionary<string, string> ejmJobIds, string reason)
    {
        // A null map is ignored. This and the other OnPrint* methods follow the same pattern: skip
        // entries with an empty name or ID, skip names with no loaded monitor, and isolate each
        // monitor's exceptions.
        if (ejmJobIds is null)
        {
            return;
        }

        foreach (var monitorId in ejmJobIds)
        {
            if (string.IsNullOrEmpty(monitorId.Key) || string.IsNullOrEmpty(monitorId.Value))
            {
                continue;
            }
            // The map usually comes from an earlier Examine. Entries for monitors that have since
            // been removed by Uninitialize or replaced are simply not notified.
            if (externalJobMonitors.ContainsKey(monitorId.Key))
            {
                IExternalJobMonitor? instance = externalJobMonitors[monitorId.Key];
                try
                {
                    Log.Debug("ExternalJobMonitorManager: Monitor '{0}', Job [{1}] deleted, reason: {2}", monitorId.Key, monitorId.Value, reason);
                    instance.OnPrintJobDeleted(monitorId.Value, reason);
                }
                catch (Exception ex)
                {
                    Log.Error("ExternalJobMonitorManager: OnPrintJobDeleted, Caught exception", ex);
                }
            }
        }
    }

    public static void OnPrintModeSet(Dictionary<string, string> ejmJobIds, ModeType mode)
    {
        if (ejmJobIds is null)
        {
            return;
        }

        foreach (var monitorId in ejmJobIds)
        {
            if (string.IsNullOrEmpty(monitorId.Key) || string.IsNullOrEmpty(monitorId.Value))
            {
                continue;
            }
            if (externalJobMonitors.ContainsKey(monitorId.Key))
            {
                IExternalJobMonitor? instance = externalJobMonitors[monitorId.Key];
                try
                {
                    Log.Debug("ExternalJobMonitorManager: Monitor '{0}', Job [{1}] mode set to {2}", monitorId.Key, monitorId.Value, mode.ToString());
                    // The monitor receives a boolean that is true only when the mode is exactly
                    // ModeType.EvvivioMode_EStoreDirect; every other mode arrives as false.
                    instance.OnPrintModeSet(monitorId.Value, mode == ModeType.EvvivioMode_EStoreDirect);
                }
                catch (Exception ex)
                {
                    Log.Error("ExternalJobMonitorManager: OnPrintModeSet, Caught exception", ex);
                }
            }
        }
    }

    public static void OnPrintJobAcceptedByTorrario(Dictionary<string, string> ejmJobIds, string torrarioJobId)
    {
        if (ejmJobIds is null)
        {
            return;
        }

        foreach (var monitorId in ejmJobIds)
        {
            if (string.IsNullOrEmpty(monitorId.Key) || string.IsNullOrEmpty(monitorId.Value))
            {
                continue;
            }
            if (externalJobMonitors.ContainsKey(monitorId.Key))
            {
                IExternalJobMonitor? instance = externalJobMonitors[monitorId.Key];
                try
                {
                    Log.Debug("ExternalJobMonitorManager: Monitor '{0}', Job [{1}] accepted by Torrario as {2}", monitorId.Key, monitorId.Value, torrarioJobId);
                    // Each monitor gets the ID it returned from Examine together with the single
                    // job ID passed in here, so the monitor can link its own ID to that one.
                    instance.OnPrintJobAcceptedByTorrario(monitorId.Value, torrarioJobId);
                }
                catch (Exception ex)
                {
                    Log.Error("ExternalJobMonitorManager: OnPrintJobAcceptedByTorrario, Caught exception", ex);
                }
            }
        }
    }

    public static void OnPrintJobReleased(Dictionary<string, string> ejmJobIds, string printerAddress, bool isPrintedInColor, bool isPrintedDuplex)
    {
        if (ejmJobIds is null)
        {
            return;
        }

        foreach (var monitorId in ejmJobIds)
        {
            if (string.IsNullOrEmpty(monitorId.Key) || string.IsNullOrEmpty(monitorId.Value))
            {
                continue;
            }
            if (externalJobMonitors.ContainsKey(monitorId.Key))
            {
                IExternalJobMonitor? instance = externalJobMonitors[monitorId.Key];
                try
                {
                    Log.Debug("ExternalJobMonitorManager: Monitor '{0}', Job [{1}] released to [{2}]", monitorId.Key, monitorId.Value, printerAddress);
                    // The color and duplex flags are passed through unchanged to each monitor that
                    // claimed the job.
                    instance.OnPrintJobReleased(monitorId.Value, printerAddress, isPrintedInColor, isPrintedDuplex);
                }
                catch (Exception ex)
                {
                    Log.Error("ExternalJobMonitorManager: OnPrintJobReleased, Caught exception", ex);
                }
            }
        }
    }

    /// <summary>
    /// Shared state for every method in this class. It is filled only by Initialize, read by
    /// Examine and the OnPrint* methods, and emptied by Uninitialize. No locking is done here.
    /// </summary>
    private static Dictionary<string, IExternalJobMonitor> externalJobMonitors = new();
}

/// <summary>
/// Load context for a single plugin. Its overrides resolve managed and native dependencies through
/// the plugin's dependency resolver, which reads the plugin's .deps.json when one is present. A
/// null or zero return falls back to the default context's normal probing.
/// </summary>
internal class PluginLoadContext : AssemblyLoadContext
{
    private AssemblyDependencyResolver _resolver;

    public PluginLoadContext(string pluginPath)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        string? assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        // Returning null lets the runtime fall back to the default context, which is how shared
        // assemblies such as the monitor interface can resolve to the host's copy, keeping the
        // IsAssignableFrom check in Initialize meaningful.
        return assemblyPath is not null ? LoadFromAssemblyPath(assemblyPath) : null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        string? libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero tells the runtime to use its default native library search for names the
        // resolver cannot place.
        return libraryPath is not null ? LoadUnmanagedDllFromPath(libraryPath) : IntPtr.Zero;
    }
}
