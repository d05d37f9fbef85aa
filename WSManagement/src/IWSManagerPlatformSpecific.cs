/*
 * Declares the contract through which a platform-specific implementation reports the workstation's
 * type and power state.
 */
using PixDefault;
using NetworkUtils;
using SimpleLog;
using PixConfigSynchronization;
using Microsoft.Win32;
using System.IO.Pipes;
using WSConfigurationInfo;
using DeviceManagement;
using JobManagement;
using CompCommunication;
using ConfigurationUtils;
using PixAuthenticationHandler;
using System.Runtime.Versioning;
using StateController;
using StatisticalManager;

namespace WSManagement
{
    public interface IWSManagerPlatformSpecific
    {
        /// <summary>
        /// Both results come back as out parameters, so an implementation must assign each one
        /// before it returns normally.
        /// </summary>
        void GetWorkstationInfo(out WSData.WSType wsType, out WSData.PowerState powerState);
    }
}
