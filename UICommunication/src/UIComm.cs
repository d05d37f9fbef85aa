/*
 * Defines the shared vocabulary for messages between the user interface and the other side of the
 * communication: a login mode, byte codes for user-setting parameters, a large set of numbered
 * task identifiers, and a serializable event that carries one task plus an optional byte payload.
 * A sender builds a UIEvent from a UItasks value and data, and the constructor records a size that
 * counts a fixed four plus the payload bytes. Both sides have to use the same numeric values for
 * every task, so the order of the UItasks members matters.
 */
using System;

namespace UICommunication
{
    public class UIComm
    {
        /// <summary>
        /// Has implicit values USE_UI = 0 and NO_UI = 1, the same numbers as the byte constants
        /// loginWithUI and loginWithoutUI just below.
        /// </summary>
        public enum LoginType
        {
            USE_UI,
            NO_UI,
        }
        /// <summary>
        /// Only two login codes exist, so a byte holding any value other than 0x00 or 0x01 matches
        /// neither constant.
        /// </summary>
        public const byte loginWithUI = 0x00;
        public const byte loginWithoutUI = 0x01;


        /// <summary>
        /// Five distinct one-byte codes from 0x00 to 0x04 that select which user setting a message
        /// refers to.
        /// </summary>
        public const byte SetUserSettingsParam_PrintDirectly = 0x00;
        public const byte SetUserSettingsParam_PrintLater = 0x01;
        public const byte SetUserSettingsParam_Flip_AskAtEveryPrint = 0x02;
        public const byte SetUserSettingsParam_Flip_ShowPrintNotification = 0x03;
        public const byte SetUserSettingsParam_Disable_ShowPrinterInstallCloseDialog = 0x04;

        public enum UItasks
        {
            /// <summary>
            /// Every following member with no explicit value is numbered one higher than the one
            /// before it, so GetTenantIdReq is 118 and GetTenantIdRsp is 119. Inserting, removing
            /// or reordering a member shifts the number of every member after it, which breaks
            /// agreement with any peer built on the old order.
            /// </summary>
            Init = 117,
            GetTenantIdReq,
            GetTenantIdRsp,
            GetConfigurationReq,
            GetConfigurationRsp,
            GetCaptionsInfoReq,
            GetCaptionsInfoRsp,
            GetQueuesReqX,
            GetQueuesRspX,
            ConfigurationChanged,
            QueuesChanged,
            GetInstalledQueuesReq,
            GetInstalledQueuesRsp,
            SetAdsInformationInd,
            Continue,
            LoginReq,
            LoginHubReq,
            LoginReqTimeout,
            LoginContinue,
            GetUserSettingsReq,
            GetuserSettingsRsp,
            SetUserSettings,
            SetUserSettingsInd,
            StartInstall,
            StartInstallQueue,
            DoneInstall,
            StatusReq,
            StatusRsp,
            NewPrintjobNotification,
            AskForPrintMethod,
            AskForPrintMethodDone,
            denyPrintjobNotification,
            OfflinePrintLaterNotification,
            AskForDirectPrintAtOfflinePrintAnywhere,
            AskForDirectPrintAtOfflinePrintAnywhereDone,
            PrintjobCancelledNotification,

            // Install UI
            SwapLogFiles,
            Quit,
            BeginInstall,
            InstallProgress,
            InstallCancel,
            InstallDone,

            ClientConnected,
            ClientDisConnected,

            UninstallTorrario,
            driverConfigurationProgress,
            driverConfigurationDone,
            setDefaultQueue,
        
            setClientState,

            GetSharesReq,
            GetSharesRsp,
            DeleteShare,
            PersistentRegistryData,
            SpoolerJobListReq,
            SpoolerJobListRsp,

            JobManagerJobListReq,
            JobManagerJobListRsp,

            openContextDlg,
            SendKey,

            SetEnvironment,

            ComputerEnteringSleepMode,
            ComputerLeavingSleepMode,

            GetAuthCBUrlReq,
            GetAuthCBUrlRsp,
            CheckServerCertificateTrust,
            SetServerCertificateTrust,
            RecheckServerCertificateTrust,

            ActivateContext,
            AskForDirectPrintAtOfflinePrintAnywhereReq,
            AskForDirectPrintAtOfflinePrintAnywhereRsp,
            AskforPrintMethodReq,
            AskforPrintMethodRsp,
            CheckServerCertificate,
            CheckServerCertificateRsp,
            ClientGetConfig,
            ClientSetState,
            ClientSetVersion,
            DefaultQueue,
            DeleteRegistry,
            DeleteSharesReq,
            DoneInstalling,
            DriverConfiguration_Progress,
            DriverConfiguration_Start,
            GetAzureAuthCallbackURL,
            GetClientConfig,
            GetEnvironment,
            GetFullUser,
            GetFullUserReqSpooler,
            GetJobServerState,
            GetPrinterInfo,
            GetQueues,
            GetQueuesRsp,
            GetQueuesRspPID,
            GetQueuesRspQInfo,
            GetTopStats,
            GetTopStatsRsp,
            GetTopStatsRspQInfo,
            GetUserSettings,
            GetUserSettingsRsp,
            InstallPrinters,
            InstallUIDone,
            InstallUIErrorWarning,
            InstallUIProgress,
            KillService,
            KillYourSelf,
            LogRotate,
            LoginRsp,
            LoginUpdateReq,
            NEW_Captions,
            PRT_CONVERT_DONE,
            PrintNotifyCancelPrint,
            PrintNotifyDenyPrint,
            PrintNotifyNewPrint,
            PrintNotifyOfflinePrintjob,
            ReBind_Tenant,
            ReCheck_printerlist,
            ReCheck_user,
            SPT_EnableProtocolReq,
            SPT_GetProtocolVersion,
            SetDefaultPrinter,
            SetServerCertificateTrustRsp,
            SetUserSettingsRsp,
            SpoolJobListReq,
            State2_ClientEnterSleepMode,
            State2_ClientLeaveSleepMode,
            utCancelIntall,
            utClosePrinterDialog,
            utInstallPrinters,
            utSaveUserInformation,


            /// <summary>
            /// Set explicitly, so this value stays 11111 no matter how many members are added above
            /// it.
            /// </summary>
            StartNewVersion = 11111
        }

        /// <summary>
        /// The attribute marks the event type as serializable by the runtime's serialization
        /// machinery.
        /// </summary>
        [Serializable]
        public class UIEvent
        {
            /// <summary>
            /// A single payload byte always gives a size of 4 + 1 = 5 and a one-element data array.
            /// </summary>
            public UIEvent(UItasks _type, byte _data)
            {
                this.size = 4;
                this.size += 1;
                type = _type;
                this.data = new byte[] { _data };
            }
            /// <summary>
            /// With no payload, data stays null and size is 4. A three-byte array gives a size of 4
            /// + 3 = 7.
            /// </summary>
            public UIEvent(UItasks _type, byte [] _data = null)
            {
                this.size = 4;
                if (_data != null)
                {
                    this.size += _data.Length;
                }
                type = _type;
                this.data = _data;
            }

            /// <summary>
            /// Computed only in the constructors. Assigning a new data array later does not update
            /// size.
            /// </summary>
            public int size { get; set; }
            public UItasks type { get; set; }
            /// <summary>
            /// Can be null when the event was built without a payload, so readers must check before
            /// they index into it.
            /// </summary>
            public byte[] data { get; set; }
        }
    }
}
