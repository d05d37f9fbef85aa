/*
 * Provides a static entry point for service discovery that forwards every call to one pluggable
 * IBonjourImpl held in a static property. Each method first checks that property and throws
 * NotImplementedException when it is null, so a backend must be assigned before any call,
 * including Start. Return values and exceptions from the backend pass through unchanged. The three
 * lookup methods carry SupportedOSPlatform("macos"), which feeds platform-compatibility analysis
 * but adds no runtime check here.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Versioning;

namespace Torrario.Utilities  {

	public class Bonjour {

		/// <summary>
		/// Shared by all callers: assigning it swaps the backend for every later call, and
		/// resetting it to null makes each method throw again.
		/// </summary>
		public static IBonjourImpl Implementation { get; set; }

		/// <summary>
		/// The attribute only makes callers on other platforms get analyzer warnings; the null
		/// check below runs the same on every OS.
		/// </summary>
		[SupportedOSPlatform("macos")]
		public static List<IPAddress> GetBonjourIPs()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			return Implementation.GetBonjourIPs();
		}
		[SupportedOSPlatform("macos")]
		public static IPAddress[] ResolveHostnameWithBonjour(string hostname)
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			return Implementation.ResolveHostnameWithBonjour(hostname);
		}
		[SupportedOSPlatform("macos")]
		public static string ResolveIPWithBonjour(IPAddress IP)
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			return Implementation.ResolveIPWithBonjour(IP);
		}
		public static bool IsBonjourAvailable()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			return Implementation.IsBonjourAvailable();
		}
		/// <summary>
		/// All nine arguments are handed on as given, with no validation or defaults applied at
		/// this level.
		/// </summary>
		public static void RegisterBonjourService(string name, string uid, string location, string tenantID, string prtResourceID, bool suppColor, bool suppDupl, string host, int port)
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			Implementation.RegisterBonjourService(name, uid, location, tenantID, prtResourceID, suppColor, suppDupl, host, port);
		}
		public static void UnregisterBonjourService(string uid)
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			Implementation.UnregisterBonjourService(uid);
		}
		public static void UnregisterAllBonjourServices()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			Implementation.UnregisterAllBonjourServices();
		}
		public static List<string> GetRegisteredBonjourServiceUIDs()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			return Implementation.GetRegisteredBonjourServiceUIDs();
		}
		public static void Start()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			Implementation.Start();
		}
		public static void Stop()
		{
			if (Implementation == null) {
				throw new System.NotImplementedException();
			}
			Implementation.Stop();
		}
	}
}
