/*
 * Declares the operations a client UI host must supply, gathered behind one interface so callers
 * need not know the platform. Members carrying SupportedOSPlatform("windows") make the platform
 * compatibility analyzer warn when they are called without a Windows check, and the rest are
 * unmarked. The members cover startup and registry handling, GUI creation, running and cleanup,
 * one handler per OnUICommEvent_ notification, and login calls that return strings.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using PrinterInformation;
using DriverConfigurationInfo;
using StateController;

// this file should only have calls that are specific to one OS
namespace BelneZa
{
    // interface that consolidates all os specific calls in a central place
    public interface IClientUIPlatformSpecificCalls
    {
        #region common code

        string GetAssemblyName();

        /// <summary>
        /// The attribute applies only to the member directly below it, so each Windows-only member
        /// repeats it.
        /// </summary>
        [SupportedOSPlatform("windows")]
        void alwaysUnregisterInRegistry();

        [SupportedOSPlatform("windows")]
        void doSetRegistry();

        /// <summary>
        /// Unlike doSetRegistry, this removal call has no Windows attribute, so the analyzer
        /// accepts calls to it on any platform.
        /// </summary>
        void doDelRegistry();

        [SupportedOSPlatform("windows")]
        bool RestartIfNeededBySessionOrUserName();

        [SupportedOSPlatform("windows")]
        void StartInAllSessions();

        [SupportedOSPlatform("windows")]
        bool EnsureOnlyOneInstanceIsRunning();

        [SupportedOSPlatform("windows")]
        void SetupWinForms();

        [SupportedOSPlatform("windows")]
        void CheckIfTorrarioServiceIsRunning();

        string GetClientVersion();

        /// <summary>
        /// CreateGUI is unmarked while RunGUI and CleanUpGUI are Windows-only, so only creation is
        /// declared callable without a platform check.
        /// </summary>
        void CreateGUI();

        [SupportedOSPlatform("windows")]
        void RunGUI();

        [SupportedOSPlatform("windows")]
        void CleanUpGUI();

        void GetAndSendAdsInfo();

        void OnUITaskThreadStarted();

        void OnUICommEvent_ClientDisConnected();
        void OnUICommEvent_Init();
        void OnUICommEvent_GetUserSettingsRsp();

        void OnUICommEvent_GetConfigurationRsp();

        void OnUICommEvent_GetCaptionsInfoRsp();

        void OnUICommEvent_QueuesChanged();

        void OnUICommEvent_StartInstallQueue_LoginPending();

        void OnUICommEvent_StartInstallQueue_ShowFetchingData();

        void OnUICommEvent_StartInstallQueue_HideWindow();

        void OnUICommEvent_StartInstallQueue();

        void OnUICommEvent_DoneInstall();

        /// <summary>
        /// Handlers that carry a payload receive the event's data as parameters, here a Progress
        /// value.
        /// </summary>
        void OnUICommEvent_InstallProgress(Progress prog);

        void OnUICommEvent_InstallDone(PrinterDetails[] details);

        void OnUICommEvent_OpenContextDlg();

        void OnUICommEvent_StartNewVersion(string infoText);

        void OnUICommEvent_NewPrintjobNotification(NotifyPrinting.NotifyPrint np);

        void OnUICommEvent_DenyPrintjobNotification(NotifyPrinting.NotifyPrint np);

        void OnUICommEvent_OfflinePrintjobNotification(NotifyPrinting.NotifyPrint np);

        void OnUICommEvent_DirectPrintViaCloudFailedByOfflineStateNotification(NotifyPrinting.NotifyPrintCancelled npc);

        void OnUICommEvent_AskForPrintMethod(NotifyPrinting.printLaterReq req);

        void OnUICommEvent_AskForDirectPrintAtOfflinePrintAnywhere(NotifyPrinting.directPrintAtOfflinePrintAnywhereReq req);

        void OnUICommEvent_StatusRsp(string json);

        void OnUICommEvent_DriverConfigurationProgress(DriverConfigurationProgress msg);

        void OnUICommEvent_SetClientState(stateManager.stateValue state, int stateValues);

        void OnUICommEvent_SpoolerJobListRsp(List<SpoolerInformation.spoolInfo> info);

        void OnUICommEvent_JobManagerJobListRsp(List<JobInformation.JobDataForUI> info);

        void OnUICommEvent_CheckServerCertificateTrust();

        void OnUICommEvent_SetServerCertificateTrust();

        /// <summary>
        /// All four login variants except DoLoginContinue return a string, and only DoLogin takes a
        /// flag, forceUI.
        /// </summary>
        string DoLogin(bool forceUI);

        string DoLoginKiosk();

        string DoLoginHub();

        void DoLoginContinue();
        
        #endregion

    }
}
