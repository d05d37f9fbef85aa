/*
 * Initializes each Windows-specific helper in one call, including registering the workstation
 * manager implementation, and ends with BonjourZeroConf.Initialize.
 */
using ConfigurationUtils;
using InstallerUtils;
using NetworkUtils;
using PixDefault;
using System.Runtime.Versioning;
using WindowsPrintersUtils;

namespace WinPlatformSupport
{
	[SupportedOSPlatform("windows")]
	public class WinPlatformSupport
	{
		public static void Initialize()
		{
			PrinterInfoUtilsWin.Initialize();
			UserNotificationWin.Initialize();
			WindowsPrintersWin.Initialize();
			WSManagerPlatformSpecificWin.Initialize();

			BonjourZeroConf.Initialize();
		}
	}
}
