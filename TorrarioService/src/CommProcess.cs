/*
 * Creates and starts the service's managers in an order where each one exists before the ones that
 * take it as an argument. Stop shuts them down in roughly the reverse order. The callbacks handed
 * over here, such as doLogin, clientConnection, dataReceived, msgToUI and authEvent, are how the
 * managers reach the UI side defined in the other part of this class. Stop skips any manager that
 * Start never created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using BelneZa;
using CertManagement;
using CloudStatusManagement;
using CompCommunication;
using DeviceCommManager;
using DeviceManagement;
using ExternalJobMonitorManagement;
using HttpProxyInformation;
using JobManagement;
using PixAuthenticationComm;
using PixConfigSynchronization;
using PixDefault;
using PixHttpClientLib;
using ProxyConnection;
using ScanManagement;
using SimpleLog;
using Spooler;
using StateController;
using Torrario.Utilities;
using UpgradeManager;
using WebServerService;
using WSManagement;

namespace TorrarioService
{
    /// <summary>
    /// The core of the service: creates and starts the managers in the order they depend on each
    /// other, and joins them: the UI socket, the cloud WebSocket, the configuration sync, the
    /// OAuth callback and the cloud tasks.
    /// </summary>
    public partial class CommProcess : IWorker
    {
        /// <summary>
        /// All of these are set by Start and are null before it runs; the null-conditional calls in
        /// Stop and setClientState allow for that.
        /// </summary>
        private CloudStatusManager cloudStatus;
        private CompCommServer compServer;
        private Spool spool;
        private JobManager jobManager;
        private WebSrv webSrv;
        private ScanManager scanManager;
        private DeviceManager deviceManager;
        private Proxy proxy;
        private DevCommManager devComm;
        private ConfigSync configSync;
        private WSManager wsManager;
        private CertManager certManager;
        private UpgradeMgr upgradeMgr;

        /// <summary>
        /// Reads the settings, sets up logging and starts every manager. The service's Main calls
        /// it, and so can a test after pointing DefaultValues at its stand-ins.
        /// </summary>
        public bool Start(string[] args)
        {
            // Paths and URLs are read from the registry only while ConfPath is still empty, so
            // values set beforehand are kept.
            if (string.IsNullOrEmpty(DefaultValues.ConfPath))
            {
                DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
                DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);
            }
            // Logging is set up before any manager exists so that their startup is recorded.
            Log.SetFileListener(Path.Combine(DefaultValues.LogPath, "Service.log"), 5 * 1024 * 1024, 5, true);
            Log.SetUnhandledExceptionLogging(true);
            Log.Info("-------------------------------------------------------------------------");
            Log.Info("                  Service starting, version: {0}", NetworkUtils.Win32Utils.getClientVersion());
            Log.Info("-------------------------------------------------------------------------");

            // The configurator is registered once per process; a second Start finds "Default" and
            // keeps the first one, which sets decompression, the allowed TLS protocols and the
            // proxy settings.
            if (!PixHttpClient.IsHttpHandlerConfiguratorRegistered("Default"))
            {
                PixHttpClient.RegisterHttpHandlerConfigurator("Default", (h) =>
                {
                    h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    h.SslOptions.EnabledSslProtocols = DefaultValues.EnabledSslProtocols;
                    HttpProxyInfoUtils.ConfigureHttpHandler(h);
                });
            }

            // The cloud status manager starts first and is published in DefaultValues before the
            // other managers are created.
            cloudStatus = new CloudStatusManager();
            cloudStatus.Start();
            DefaultValues.CloudStatusProvider = cloudStatus;

            // State changes go to setClientState, which reaches no UI until compServer is created
            // below.
            stateManager.initialize(setClientState);

            wsManager = new WSManager();
            // wsManager is created here because the authentication callback refers to it; its
            // other references arrive later through setExternalRefs.
            AuthenticationComm.initialize(doLogin, () => { wsManager.wsNotFound(); return true; });

            compServer = new CompCommServer();
            compServer.Start(DefaultValues.pipePort, false, clientConnection, dataReceived, incomingConnectionFilter);

            spool = new Spool();
            // The handler is attached before Start so the first spooler events are not missed.
            spool.SpoolerEvt += spoolerEvent;
            spool.Start();
            // The job manager needs the spool and the UI socket, and webSrv needs the job manager,
            // which fixes this order.
            jobManager = new JobManager(spool, compServer);
            jobManager.Start();

            webSrv = new WebSrv(jobManager, compServer);
            webSrv.Start();
            // AuthEvent is a static event; Stop detaches this handler again.
            WebSrv.AuthEvent += authEvent;

            scanManager = new ScanManager();
            scanManager.Start();

            deviceManager = new DeviceManager();

            proxy = new Proxy(proxyMessage);
            proxy.Start();
            proxy.startProxy();

            devComm = new DevCommManager(proxy);
            devComm.Start();

            configSync = new ConfigSync(msgToUI, startDriverUpload, updatePrinters, () => { webSrv.OnHttpPrintEnabledSettingChanged(); return true; });
            configSync.Start();

            wsManager.setExternalRefs(configSync, compServer, (token) => { proxy.setWSStateToken(token); return true; }, jobManager, deviceManager);
            wsManager.Start();

            certManager = new CertManager();
            certManager.Start();

            upgradeMgr = new UpgradeMgr();
            upgradeMgr.Start();

            // A failure here is logged, and the service starts anyway.
            try
            {
                ExternalJobMonitorManager.Initialize();
            }
            catch (Exception e)
            {
                Log.Error("Service: External job monitors not loaded: {0}", e.Message);
            }

            // Bonjour runs where the platform installed its implementation
            if (Bonjour.Implementation != null)
            {
                Bonjour.Start();
            }

            Log.Info("Service started");
            return true;
        }

        public bool Stop(StopAction action)
        {
            // Bonjour and the job monitors are stopped without a null check, while each ?. call
            // skips a manager that Start never created.
            Log.Info("Service stopping ({0})", action);
            if (Bonjour.Implementation != null)
            {
                Bonjour.Stop();
            }
            ExternalJobMonitorManager.Uninitialize();
            upgradeMgr?.Stop();
            certManager?.Stop();
            wsManager?.Stop();
            configSync?.Stop();
            devComm?.Stop();
            proxy?.stopProxy();
            proxy?.Stop();
            scanManager?.Stop();
            // The handler is detached before webSrv stops, because the static event would
            // otherwise keep calling this instance.
            WebSrv.AuthEvent -= authEvent;
            webSrv?.Stop();
            jobManager?.Stop();
            spool?.Stop();
            compServer?.Stop();
            // The provider is cleared before cloudStatus stops, so DefaultValues no longer hands
            // out a stopped manager.
            DefaultValues.CloudStatusProvider = null;
            cloudStatus?.Stop();
            Log.Info("Service stopped");
            return true;
        }
    }
}
