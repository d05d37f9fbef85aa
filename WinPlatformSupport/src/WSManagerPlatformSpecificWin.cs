/*
 * Registers a Windows implementation with WSManager and classifies the workstation from OS and
 * power information. Servers become kiosks and machines with no system battery become proofing
 * stations, both reported as plugged in; any machine with a battery is portable, with its power
 * state taken from the power line status.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;
using static WSConfigurationInfo.WSData;

namespace WinPlatformSupport
{
	[SupportedOSPlatform("windows")]
	public class WSManagerPlatformSpecificWin : WSManagement.IWSManagerPlatformSpecific
	{
		internal static void Initialize()
		{
			WSManagement.WSManager.PlatformSpecificImplementation =
				new WSManagerPlatformSpecificWin();
		}

		public void GetWorkstationInfo(out WSType wsType, out WSConfigurationInfo.WSData.PowerState powerState)
		{
			System.Windows.Forms.PowerLineStatus powerLinestatus = SystemInformation.PowerStatus.PowerLineStatus;

			if (NetworkUtils.Win32Utils.IsServer())
			{
				wsType = WSType.Kiosk;
				powerState = WSConfigurationInfo.WSData.PowerState.PluggedIn;
			}
			else
			{
				if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
				{
					wsType = WSType.ProofingStation;
					powerState = WSConfigurationInfo.WSData.PowerState.PluggedIn;
				}
				else
				{
					wsType = WSType.Portable;
					// Any line status other than Online, including Offline or Unknown, is reported
					// as Battery.
					if (powerLinestatus == PowerLineStatus.Online)
						powerState = WSConfigurationInfo.WSData.PowerState.PluggedIn;
					else
						powerState = WSConfigurationInfo.WSData.PowerState.Battery;
				}
			}
		}
	}
}
