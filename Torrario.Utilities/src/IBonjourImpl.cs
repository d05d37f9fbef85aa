/*
 * Defines the contract a backend fulfils to be plugged into Bonjour.Implementation, which forwards
 * each call to the member of the same name and signature.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Versioning;

namespace Torrario.Utilities  {

	public interface IBonjourImpl {
		/// <summary>
		/// Only these three members carry the macOS attribute, matching the facade.
		/// </summary>
		[SupportedOSPlatform("macos")]
		List<IPAddress> GetBonjourIPs();
		[SupportedOSPlatform("macos")]
		IPAddress[] ResolveHostnameWithBonjour(string hostname);
		[SupportedOSPlatform("macos")]
		string ResolveIPWithBonjour(IPAddress IP);
		bool IsBonjourAvailable();
		void RegisterBonjourService(string name, string uid, string location, string tenantID, string prtResourceID, bool suppColor, bool suppDupl, string host, int port);
		void UnregisterBonjourService(string uid);
		void UnregisterAllBonjourServices();
		List<string> GetRegisteredBonjourServiceUIDs();
		void Start();
		void Stop();
	}
}
