/*
 * Discovers network print services over mDNS/DNS-SD on Windows through Mono.Zeroconf's Bonjour
 * provider, resolves host names and addresses from what it finds, and advertises local printers.
 * Start checks that the provider initializes and then opens one browser per print-related service
 * type. Added and removed events keep, for each service name, one browse result per network
 * interface, and removals also prune a host cache. Host lookups check that cache first; on a miss
 * they resolve a matching browsed service, waiting up to five seconds, and the Resolved handler
 * fills the cache by host name. Discovery state is guarded by syncRoot, while the list of
 * advertised printers is locked on itself.
 */
using System.Collections.Generic;
using System.Net;
using Mono.Zeroconf.Providers.Bonjour;
using System.Threading;
using System.Linq;
using System;
using Torrario.Utilities;
using NetworkUtils;
using PixDefault;
using SimpleLog;

namespace WinPlatformSupport
{
    /// <summary>
    /// Initialize installs a new instance as the global implementation, and that instance holds all
    /// browser, service, cache and publication state.
    /// </summary>
    public class BonjourZeroConf : IBonjourImpl
	{
		/// <summary>
		/// Pairs each running ServiceBrowser with the type string passed to its Browse call.
		/// </summary>
		class SvcBrowser
	    {		
			public ServiceBrowser browser;
			public string type;
			public bool disposed;
			public SvcBrowser(ServiceBrowser _browser, string _type)
			{
				browser = _browser;
				type = _type;
				disposed = false;
			}
		}

	    /// <summary>
	    /// One entry per distinct service name; args holds one browse result per network interface
	    /// the name was seen on, and the entry lives only while that list is non-empty.
	    /// </summary>
	    class SvcService
	    {
			public string name;
			public List<ServiceBrowseEventArgs> args;
			public SvcService(ServiceBrowseEventArgs _args)
			{
			    name = _args.Service.Name;
				args = new List<ServiceBrowseEventArgs>(){_args};
			}
		}

		/// <summary>
		/// Record of a printer advertised by this process, keyed by uid; publishService is the live
		/// registration that UnregisterBonjourService disposes.
		/// </summary>
		class publishedPrinter
		{
			public string uid;
			public string name;
			public string host;
			public string rp;
			public short port;
			public bool mPublishing;
			public RegisterService publishService;
			public publishedPrinter(string _uid, string _name, string _host, short _port, string _rp, RegisterService _svc)
			{
				uid = _uid;
				name = _name;
				host = _host;
				port = _port;
				rp = _rp;
				publishService = _svc;
			}
		}

		/// <summary>
		/// Cache entry for one resolved host: every name seen for it, both short service names and
		/// unescaped full names, plus its most recent address list.
		/// </summary>
		class cacheElement
		{
			public List<string> names;
			public IPAddress[] address;
			public DateTime lastUpdate;
			public cacheElement()
			{
				names = new List<string>();
			    address = new IPAddress[] { };
				lastUpdate = DateTime.Now;
			}
		}

	    /// <summary>
	    /// Static, so once an installer run has finished, IsBonjourAvailable stops trying and only
	    /// reports the provider test result for the rest of the process.
	    /// </summary>
	    static bool haveTriedInstallation;

        internal static void Initialize()
        {
            Bonjour.Implementation = new BonjourZeroConf();
        }

        /// <summary>
        /// Guards services and bonjourCache in the event handlers and the lookup methods.
        /// </summary>
        object syncRoot = new object();

        /// <summary>
        /// Signalled after every resolve callback, whether or not the service made it into the
        /// cache.
        /// </summary>
        AutoResetEvent syncEvent = new AutoResetEvent(false);

	    List<SvcBrowser> browsers = new List<SvcBrowser>();
	    List<SvcService> services = new List<SvcService>();

        /// <summary>
        /// Keyed by the host name from the resolved HostEntry; SvcRemoved replaces the whole
        /// dictionary instead of editing it in place.
        /// </summary>
        Dictionary<string, cacheElement> bonjourCache = new Dictionary<string, cacheElement>();

	    /// <summary>
	    /// Browsed in this order by setupBonjour, one browser each.
	    /// </summary>
	    string[] types = new string[] {
            "_ipp._tcp",
            "_ipps._tcp",
            "_http._tcp",
            "_https._tcp",
            "_pdl-datastream._tcp"
        };

		public BonjourZeroConf()
		{
		}

		/// <summary>
		/// Creates one browser per type on interface index 0 (all interfaces) in the local domain.
		/// Handlers are attached before Browse, so events raised as soon as browsing starts reach
		/// SvcAdded and SvcRemoved. A failing type is logged and skipped without stopping the
		/// others.
		/// </summary>
		private void setupBonjour()
		{
			try
			{
				foreach (string type in types)
				{
					try
					{
						ServiceBrowser browser = new ServiceBrowser();
						browser.ServiceAdded += SvcAdded;
						browser.ServiceRemoved += SvcRemoved;
						// _ipp._tcp - _ipps._tcp -  _http._tcp - _https._tcp - _pdl-datastream._tcp
						SvcBrowser service = new SvcBrowser(browser, type);
						
						browsers.Add(service);

						browser.Browse(0, AddressProtocol.Any, type, "local");
					}
					catch (Exception e)
					{
						Log.Debug("Bonjour: Exception: {0}",  e.Message);
					}
					// Runs even after a failed type, so the five types hold the caller for about
					// five seconds.
					Thread.Sleep(1000);
				}
			}
			catch (Exception e)
			{
				Log.Debug("Bonjour(1): Exception: {0}", e.Message);
			}
		}
		
		/// <summary>
		/// Resolved handler, attached only for the duration of one resolve in
		/// ResolveHostnameWithBonjour. It merges the service into its host's cache entry: names are
		/// added without duplicates, addresses are overwritten with the newest list, and the
		/// timestamp is refreshed.
		/// </summary>
		void resolver(object o2, ServiceResolvedEventArgs args2)
		{
			BrowseService s = args2.Service;
			
			try
			{
                string name = s.Name;
			    string host = s.HostEntry.HostName;
			    // \032 is the DNS-SD escape for a space (decimal 32), so
			    // "My\032Printer._ipp._tcp.local." becomes "My Printer._ipp._tcp.local.", the form
			    // that the prefix match in SvcRemoved expects.
			    string fullname = s.FullName.Replace("\\032", " ");
			
				lock (syncRoot)
				{
					if(bonjourCache.ContainsKey(host))
					{
						if(!bonjourCache[host].names.Contains(name))
						{
							bonjourCache[host].names.Add(name);
						}
						if(!bonjourCache[host].names.Contains(fullname))
						{
							bonjourCache[host].names.Add(fullname);
						}
						
					    bonjourCache[host].address = s.HostEntry.AddressList;
						bonjourCache[host].lastUpdate = DateTime.Now;
					}
					else
					{
						cacheElement ele = new cacheElement();
						ele.names.Add(name);
						ele.names.Add(fullname);
						ele.address = s.HostEntry.AddressList;
						bonjourCache.Add(host, ele);
					}

				    Log.Debug("Bonjour: Resolved Service[{0}]: {1} - {2}:{3} ({4} TXT record entries)",
				        bonjourCache.Count(), fullname, s.HostEntry.AddressList[0],
				        s.Port, s.TxtRecord.Count);
				}
			}
			catch (ArgumentException)
			{
			}
			finally
			{
				// Set in finally so it fires even when an ArgumentException is swallowed above.
				syncEvent.Set();
			}
		}

		/// <summary>
		/// Groups browse results by service name. The same name seen on a new interface adds a
		/// result to the existing entry, and a repeat on a known interface is ignored; a printer
		/// announced on two network cards therefore yields one SvcService with two args.
		/// </summary>
		void SvcAdded(object o, ServiceBrowseEventArgs args)
		{
			// o contains " service.ServiceBrowser "
			lock (syncRoot)
			{
				SvcService service = services.Find(s => s.name.Equals(args.Service.Name));
				if (service == null)
				{
					service = new SvcService(args);
					services.Add(service);
                    Log.Debug("Bonjour[{0}]: Found Service: {1}, if[{2}]: {3}",
                        services.Count, args.Service.Name, args.Service.NetworkInterface, service.args.Count());
				}
				else
				{
					if (!service.args.Exists(a => (a.Service).NetworkInterface == args.Service.NetworkInterface))
					{
						service.args.Add(args);
                        Log.Debug("Bonjour[{0}]: Service: {1}, adding if[{2}]: {3}",
                            services.Count, args.Service.Name, args.Service.NetworkInterface, service.args.Count);
                    }
				}
			}
		}

		/// <summary>
		/// Drops the result for the interface that lost the service, and removes the service entry
		/// only when no interface still has it. The cache is then rebuilt under the same lock,
		/// whether or not the service name was known.
		/// </summary>
		void SvcRemoved(object o, ServiceBrowseEventArgs args)
		{
			lock (syncRoot)
			{
				SvcService service = services.Find(s => s.name.Equals(args.Service.Name));
				if (service != null)
				{
					if (service.args.Exists(a => (a.Service).NetworkInterface == args.Service.NetworkInterface))
					{
						service.args.RemoveAll(a => (a.Service).NetworkInterface == args.Service.NetworkInterface);
					}
					if (service.args.Count == 0)
					{
						services.RemoveAll(s => s.name.Equals(args.Service.Name));
						Log.Debug("Bonjour[{0}]: Service removed: {1} if[{2}]:", services.Count, args.Service.Name, args.Service.NetworkInterface);
					}
					else
					{
						Log.Debug("Bonjour[{0}]: Service: {1}, remove if[{2}]:s {3}", services.Count, args.Service.Name, args.Service.NetworkInterface, service.args.Count);
					}
				}

				//Check cache if something removed....
				Dictionary<string, cacheElement> newCache = new Dictionary<string, cacheElement>();

				foreach(var ele in bonjourCache)
				{
					// The short service name and the unescaped full names that begin with it are
					// removed here, so a host left with no names is dropped with its addresses.
					if(ele.Value.names.Contains(args.Service.Name))
					{
						// For example, removing "Office" strips "Office" and
						// "Office._ipps._tcp.local." but keeps "Office 2", because the ordinal
						// prefix test requires the trailing dot.
						ele.Value.names.RemoveAll(n => n.Equals(args.Service.Name) || n.StartsWith(args.Service.Name + ".", StringComparison.Ordinal));
						if(ele.Value.names.Count>0)
						{
							newCache.Add(ele.Key, ele.Value);
						}
					}
					else
					{
						newCache.Add(ele.Key, ele.Value);
					}
				}
				bonjourCache = newCache;

				Log.Info("BonjourCache[{0}]: Elements", newCache.Count());
			}
		}

        /// <summary>
        /// Flattens every cached host's addresses into a new list built under the lock, so the
        /// caller gets a snapshot; duplicate addresses across hosts are kept.
        /// </summary>
        public List<IPAddress> GetBonjourIPs()
        {
            List<IPAddress> iplist = new List<IPAddress>();
            lock (syncRoot)
            {
				foreach (var ele in bonjourCache)
				{
					foreach (System.Net.IPAddress ip in ele.Value.address)
					{
						iplist.Add(ip);
					}
				}

			}

            return iplist;
        }
        

        /// <summary>
        /// Returns the addresses of the first entry whose key equals hostname or which has a name
        /// occurring anywhere inside hostname, so a cached "Office" matches
        /// "Office._ipps._tcp.local". Dictionary enumeration order decides between several matches.
        /// A miss returns null and is logged, except for "localhost".
        /// </summary>
        IPAddress[] testBonjourCache(string hostname)
        {
            lock (syncRoot)
            {
				foreach (var ele in bonjourCache)
				{
					if (ele.Key.Equals(hostname))
					{
						return ele.Value.address;
					}

					foreach (string name in ele.Value.names)
					{
						if (hostname.Contains(name))
						{
							return ele.Value.address;
						}
					}
				}

				if (!hostname.Equals("localhost"))
				{
					Log.Debug("BonjourCache[{0}]: Unable to resolve hostname! {1}", bonjourCache.Count(), hostname);
				}
			}
			return null;
        }

		/// <summary>
		/// Returns null for null or empty input, when no browsed service name occurs in hostname,
		/// or when the resolve never reaches the cache. On a cache miss it resolves the matching
		/// service through its first interface's browse result and then rereads the cache that
		/// resolver filled.
		/// </summary>
		public IPAddress[] ResolveHostnameWithBonjour(string hostname)
		{
            IPAddress[] ipa = null;
            if (!string.IsNullOrEmpty(hostname))
            {
                ipa = testBonjourCache(hostname);
                if (ipa != null)
                {
                    return ipa;
                }

        
                if(services.Count > 0)
                {
                    SvcService service = services.Find(s => hostname.Contains(s.name));
                    if (service != null)
                    {
                        ServiceBrowseEventArgs arg = service.args.First();


                        arg.Service.Resolved += resolver;
                        // Wait(5000) returns false on timeout and execution continues, so the
                        // handler is detached either way and later Resolved events no longer reach
                        // resolver.
                        arg.Service.ResolveInTask().Wait(5000);

                        arg.Service.Resolved -= resolver;

                        ipa = testBonjourCache(hostname);

                        return ipa;
                    }
                }
            }

            return ipa;
        }

		/// <summary>
		/// Reverse lookup: returns the key of the first host whose address list holds an address
		/// equal to IP by IPAddress.Equals, or null with an error log.
		/// </summary>
		public string ResolveIPWithBonjour(IPAddress IP)
        {
			lock (syncRoot)
			{
				foreach (var ele in bonjourCache)
				{
					foreach (System.Net.IPAddress ip in ele.Value.address)
					{
						if (ip.Equals(IP))
						{
							return ele.Key;
						}
					}
				}
				Log.Error("Bonjour: Unable to resolve IP to hostname! {0}", IP.ToString());
			}

			return null;
        }
		
        /// <summary>
        /// Callers in this class call it while holding the publishedPrinters lock.
        /// </summary>
        private publishedPrinter findPP(string uid)
        {
            return publishedPrinters.Find(p => p.uid.Equals(uid));
		}

        private void removePP(string uid)
        {
            publishedPrinter pp = publishedPrinters.Find(p => p.uid.Equals(uid));

            if (pp != null)
            {
                publishedPrinters.Remove(pp);
            }
        }

        private List<publishedPrinter> publishedPrinters = new List<publishedPrinter>();

        /// <summary>
        /// Initializes the Bonjour provider; any exception is logged and counted as not installed.
        /// </summary>
        private bool testBonjour()
        {
            bool bonjourInstalled = false;

            try
            {
                bonjourInstalled = Mono.Zeroconf.Providers.Bonjour.Zeroconf.Initialize();
                Log.Info("Bonjour: Test Bonjour: {0}", bonjourInstalled);
            }
            catch (Exception e)
            {
                Log.Debug("Bonjour: Service Error: {0}", e.Message);
            }

            return bonjourInstalled;
        }


		/// <summary>
		/// Copies the uids under the lock, so the returned list does not change with later
		/// registrations.
		/// </summary>
		public List<string> GetRegisteredBonjourServiceUIDs()
		{
		    List<string> published = new List<string>();

			lock (publishedPrinters)
			{
				foreach (var ele in publishedPrinters)
				{
					published.Add(ele.uid);
				}
			}
		    return published;
		}



		/// <summary>
		/// When the provider is not usable, runs the bundled MSI from the mDNS folder under the
		/// program root at most once per process, picking bj64 or bj86 by process bitness, and then
		/// tests again. Returns false without installing when the folder or the file is missing.
		/// </summary>
		public bool IsBonjourAvailable()
		{
			if (testBonjour()) return true;

			// attempt to install

			if (haveTriedInstallation) return false;

			string mDnsFolder = DefaultValues.getRootProgramDir();
			mDnsFolder = System.IO.Path.Combine(mDnsFolder, @"mDNS");

			if (!System.IO.Directory.Exists(mDnsFolder))
			{
				Log.Debug("Bonjour: No installer found");
				return false;
			}

			if (Win32Utils.Is64BitProcess)
			{
				mDnsFolder = System.IO.Path.Combine(mDnsFolder, @"bj64.msi");
			}
			else
			{
				mDnsFolder = System.IO.Path.Combine(mDnsFolder, @"bj86.msi");
			}

			if (!System.IO.File.Exists(mDnsFolder))
			{
				Log.Debug("Bonjour: No installer found");
				return false;
			}

			// install
			string filename = @"cmd";
			// cmd /C opens the MSI through its file association with /quiet; the path is quoted so
			// spaces in it survive.
			string installerParams = string.Format("/C \"{0}\" /quiet", mDnsFolder);

			using (var proc = new System.Diagnostics.Process())
			{
				proc.StartInfo = new System.Diagnostics.ProcessStartInfo(filename, installerParams);
				proc.StartInfo.RedirectStandardOutput = false;
				proc.StartInfo.RedirectStandardError = false;
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.Verb = "runas";

				Log.Debug("Bonjour: run mDNS installer");
				proc.Start();
				// Blocks the caller until cmd exits.
				proc.WaitForExit();
			}

			// Set after the run whatever its outcome, so a failed install is not retried.
			haveTriedInstallation = true;

			return testBonjour();
		}


		/// <summary>
		/// Advertises a printer once per uid; a repeated uid is logged and ignored. It registers
		/// under _ipps._tcp with a _universal subtype in local., pointing at host:port. The TXT
		/// record's rp is tenantID/prtResourceID/uid, so "t1", "r9" and "u5" give "t1/r9/u5".
		/// </summary>
		public void RegisterBonjourService(string name, string uid, string location, string tenantID, string prtResourceID, bool suppColor, bool suppDupl, string host, int port)
		{
			//_ipp This type indicates the Internet Printing Protocol (IPP) [4], a standard protocol for network printing operations. It includes a Subtype of _ipps to indicate use of IPP over HTTPS, which is more secure than IPP over HTTP, and is the preferred proto-col when both the client and server support it.

			lock (publishedPrinters)
			{
				publishedPrinter pp;
				if ((pp = findPP(uid)) != null)
				{
					Log.Info("Bonjour: *** Queue name = '{0}' is already published by this computer", name);
					return;
				}

				string rp = string.Format("{0}/{1}/{2}", tenantID, prtResourceID, uid);

				pp = new publishedPrinter(uid, name, host, (short)port, rp, new RegisterService());

				pp.publishService.Name = name;
				pp.publishService.RegType = "_ipps._tcp,_universal,_sub";
				pp.publishService.ReplyDomain = "local.";
				pp.publishService.Port = (short)port; // _ipp and _ipps : TCP 631, http and https : TCP 80, pdl : TCP 9100
				pp.publishService.HostTarget = host;

				// TxtRecord : http://www.pwg.org/ipp/everywhere20-final-2.pdf
				Dictionary<string, string> txtrecord = new Dictionary<string, string>();
				// txtvers: number 1 - Print protocol TXT record syntax version
				txtrecord.Add("txtvers", "1");
				// qtotal number 1 - Total number values in a parallelized key
				txtrecord.Add("qtotal", "1");
				// pdl data, comma-separated list of supported MIME media types
				txtrecord.Add("pdl", "application/octet-stream,application/pdf,application/postscript,image/jpeg,image/png,image/urf,image/pwg-raster");
				// rp string 0-127 Resource path to request for printer
				txtrecord.Add("rp", rp);

				// URF - http://www.pwg.org/ipp/everywhere20-final-2.pdf (section 6.2.8)
				//
				// RS - SUPPORTED RESOLUTIONS
				// W - PAGE WIDTHS
				// MT - MEDIA TYPES
				// OB - PAGE SIDES
				// CP - COLOR SPACE
				// DM - DUPLEX MODES
				txtrecord.Add("URF", "CP99,RS600,MT1-2-3-5-12,W8,SRGB24,DM1");

				// The note key is added only for a non-empty location, so printers without one
				// advertise no note.
				if (!string.IsNullOrEmpty(location)) txtrecord.Add("note", location);

				txtrecord.Add("ty", "Generic PostScript Printer");
				// product string 0-127 Product name
				txtrecord.Add("product", "(Torrario AirPrinter)");
				// printer-type 0x000B095E HEX Device capabilities encoded as hex bits using the Device Capabilities bit [24] bit definitions 0x056
				txtrecord.Add("printer-type", "0x3056");

				// "adminurl" url - a web-admin url
				txtrecord.Add("adminurl", "");
				// "priority"   int  - an overriding integer 0-100, higher numbers should appear closer to the top in selection UIs [30, 91, 50]
				txtrecord.Add("priority", "20");

				// TLS string 1.2 Required for IPPS and HTTPS
				txtrecord.Add("TLS", "1.2");
				txtrecord.Add("Fax", "F");
				// Color and Duplex follow the caller's flags; every other capability key has a
				// fixed value.
				txtrecord.Add("Color", suppColor ? "T" : "F");
				txtrecord.Add("Duplex", suppDupl ? "T" : "F");
				txtrecord.Add("Copies", "T");
				// Scan F : For scanners
				txtrecord.Add("Scan", "F");

				// "UUID" string
				txtrecord.Add("UUID", uid);

				txtrecord.Add("kind", "document,envelope,photo");
				txtrecord.Add("printer-state", "3");

				//In environments where it is acceptable to transmit user credentials unencrypted the implementation MAY advertise the “air=username” or “air=username, password” key/value pairs.
				txtrecord.Add("air", "username,password");

				// TxtRecord is created on the first key; the dictionary above always holds
				// entries, so txt is set by the time of the null check.
				TxtRecord txt = null;
				foreach (var v in txtrecord)
				{
					if (txt == null)
					{
						txt = new TxtRecord();
					}
					txt.Add(v.Key, v.Value);
				}

				if (txt != null)
				{
					pp.publishService.TxtRecord = txt;
				}

				Log.Info("Bonjour: *** Registering name = '{0}', type = '{1}', domain = '{2}'", pp.publishService.Name, pp.publishService.RegType, pp.publishService.ReplyDomain);
				pp.mPublishing = true;


				// Attached before Register, so the registration outcome is logged by
				// OnRegisterServiceResponse.
				pp.publishService.Response += new RegisterServiceEventHandler(OnRegisterServiceResponse);

				publishedPrinters.Add(pp);

				pp.publishService.Register();
			}
        }

        /// <summary>
        /// Copies the uids first, because UnregisterBonjourService removes entries from
        /// publishedPrinters and removing during the foreach would throw. The lock is re-entrant on
        /// the same thread, so the nested lock in that call proceeds.
        /// </summary>
        public void UnregisterAllBonjourServices()
        {
			Log.Debug("Bonjour: Stop publishing queues");

            lock (publishedPrinters)
            {
                List<string> printers = new List<string>();
                foreach (publishedPrinter p in publishedPrinters)
                {
                    printers.Add(p.uid);
                }

                foreach (string prt in printers)
                {
                    UnregisterBonjourService(prt);
                }

                publishedPrinters.Clear();
            }
        }

        /// <summary>
        /// Only logs the result; other error codes pass silently, and no state such as mPublishing
        /// is changed.
        /// </summary>
        void OnRegisterServiceResponse(object o, RegisterServiceEventArgs args)
		{
			switch (args.ServiceError)
			{
				case ServiceErrorCode.None:
					{
						Log.Info("Bonjour: *** Registered name = '{0}'", args.Service.Name);
						break;
					}
				case ServiceErrorCode.NameConflict:
					{
						Log.Error("Bonjour: *** Name Collision! '{0}' is already registered", args.Service.Name);
						break;
					}
				case ServiceErrorCode.Unknown:
					{
						Log.Error("Bonjour: *** Error registering name = '{0}'", args.Service.Name);
						break;
					}
			}
		}

		/// <summary>
		/// Disposing the RegisterService withdraws the advertisement; an unknown uid is logged as
		/// an error and changes nothing.
		/// </summary>
		public void UnregisterBonjourService(string uid)
        {
            lock (publishedPrinters)
            {
				publishedPrinter pp;
				if ((pp = findPP(uid)) != null)
                {
					Log.Debug("Bonjour: Stop publishing service, prt: {0}", pp.name);
					pp.publishService.Dispose();
                    pp.mPublishing = false;
                
                    publishedPrinters.Remove(pp);
                }
                else
                {
					Log.Error("Bonjour: Stop publishing, No printer, uid: {0}", uid);
				}
            }
        }

        /// <summary>
        /// Browsing starts only if the provider initializes; this calls testBonjour rather than
        /// IsBonjourAvailable, so no install is attempted here.
        /// </summary>
        public void Start()
        {
            Log.Info("Bonjour: Starting Bonjour Service Manager");

            if (testBonjour())
            {
                setupBonjour();
            }
            else
            {
                Log.Info("Bonjour: Not able to start Bonjour Service Manager");
            }
        }



		/// <summary>
		/// Withdraws every printer advertised through RegisterBonjourService.
		/// </summary>
		public void Stop()
        {
            Log.Info("Stopping Bonjour Service Manager");
          
            UnregisterAllBonjourServices();
            Log.Info("Stopped Bonjour Service Manager");
        }
    }
}
