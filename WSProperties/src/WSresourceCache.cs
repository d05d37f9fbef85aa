using PixConfigSynchronization;
using PixDefault;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WSConfigurationInfo;
using Newtonsoft.Json;

namespace WSProperties
{
    /// <summary>
    /// The adapter info that is saved in each cache item.
    /// Only the adapter (mac) and gateway details are used to discriminate between
    /// different configurations.
    /// Network decives exist also to each host, but are disregarded at this point.
    /// </summary>
    class NetworkCacheAdapterInfo
    {
        /// <summary>
        /// Compared case-insensitively with the other adapter's mac; an empty string only matches
        /// another empty string.
        /// </summary>
        public string mac;
        public networkValues gateway;
        public NetworkCacheAdapterInfo()
        {
            // Both fields start non-null so a freshly built instance can be compared without null
            // checks.
            gateway = new networkValues();
            mac = string.Empty;
        }
    }

    /// <summary>
    /// The structure of a cached item (one WS/host) for a special network configuration
    /// </summary>
    class NetworkCacheItem
    {
        /// <summary>
        /// Adapter order is irrelevant to matching; only the count and the set of mac and gateway
        /// values decide equality.
        /// </summary>
        public List<NetworkCacheAdapterInfo> adapters;
        public string cachedWSResource;

        public NetworkCacheItem()
        {
            adapters = new List<NetworkCacheAdapterInfo>();
            cachedWSResource = null;
        }
    }

    /// <summary>
    /// All the WS/host info cached for each network configuration
    /// </summary>
    class NetworkCacheContent
    {
        /// <summary>
        /// Serialized as the whole content of NwCache.json, so renaming this or any nested field
        /// stops older files from loading into it.
        /// </summary>
        public List<NetworkCacheItem> CachedWSResources;
        public NetworkCacheContent()
        {
            CachedWSResources = new List<NetworkCacheItem>();
        }        
    }

    /// <summary>
    /// Cache of the host info from WS
    /// </summary>
    public class NetworkCache
    {
        /// <summary>
        /// Guards cacheContent and the cache file; every read or write of the item list takes this
        /// lock.
        /// </summary>
        object useCacheContent;
        NetworkCacheContent cacheContent;

        public NetworkCache()
        {
            useCacheContent = new object();
            cacheContent = new NetworkCacheContent();

            /// Load the (network)chace contents from disk
            string cacheFilePath = Path.Combine(DefaultValues.ConfPath, "NwCache.json");
            if (File.Exists(cacheFilePath))
            {                
                try
                {                    
                    string fileContent = File.ReadAllText(cacheFilePath);
                    // A file containing the JSON literal null yields null here, which the check
                    // below replaces with an empty cache.
                    cacheContent = JsonConvert.DeserializeObject<NetworkCacheContent>(fileContent);
                }
                catch (Exception ex)
                {
                    Log.Error("NetworkCache: ERROR reading network cache from disk", ex);
                    // A file that cannot be read or parsed is removed, so the next save starts
                    // from an empty cache instead of failing again.
                    File.Delete(cacheFilePath);
                }
            }

            // Also covers an empty or null-valued file, keeping cacheContent non-null for all
            // later calls.
            if (cacheContent == null)
            {
                cacheContent = new NetworkCacheContent();
            }
        }

        /// <summary>
        /// Store the WS response to cache with the network interface info.
        /// A cached item is created for each network configuration.
        /// If the same notwork configuration exists, it will be replaced.
        /// </summary>
        /// <param name="wsData">Ws informarion with the network interface info</param>
        /// <param name="wsResourceResponse">The full ws response (as text)</param>
        public void CacheWSResponse(WSData wsData, string wsResourceResponse)
        {            
            /// Select the adapter information because we don't want to cache all the
            /// WS resource information that might change.
            /// Because any changes in the overall network info in the "current" network
            /// configuration means a new cache item will be created.
            List<NetworkCacheAdapterInfo> cacheAdapters = GetAdapterInfosFromWSData(wsData);

            /// Iterate in the list of ws resource caches (for each nw configuration)
            /// and find if the adapter info matches
            lock (useCacheContent)
            {
                bool configurationFound = false;
                // At most one item is updated, the first match; later items with an equal adapter
                // list keep their old response.
                foreach (NetworkCacheItem item in cacheContent.CachedWSResources)
                {
                    if (IsSameAdapterList(item.adapters, cacheAdapters))
                    {
                        /// replace the cached configurtion changes
                        item.cachedWSResource = wsResourceResponse;
                        configurationFound = true;
                        Log.Debug("NetworkCache: Updated network cache for current network configuration");
                        break;
                    }
                }

                // Each distinct adapter set adds one item and items are never removed, so the list
                // and file only grow.
                if (!configurationFound)
                {
                    /// Create a new cache item and add it to the list of items for saving
                    NetworkCacheItem cacheItem = new NetworkCacheItem();
                    cacheItem.adapters = cacheAdapters;
                    cacheItem.cachedWSResource = wsResourceResponse;

                    cacheContent.CachedWSResources.Add(cacheItem);
                    Log.Debug("NetworkCache: Cached current network configuration");
                }

                // Written while still holding the lock, so two concurrent saves cannot interleave
                // in the file.
                try
                {
                    /// Save the cache to disk
                    using (FileStream fs = File.Open(Path.Combine(DefaultValues.ConfPath, "NwCache.json"), FileMode.Create, FileAccess.Write))
                    {
                        // The whole cache is rewritten on every store; FileMode.Create truncates
                        // the old file first, so a failed write can leave it empty or partial.
                        byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cacheContent));
                        fs.Write(content, 0, content.Length);
                    }
                }
                catch (Exception ex)
                {
                    // A failed save only logs; the in-memory cache keeps the new entry and is
                    // written again on the next store.
                    Log.Error("NetworkCache: Failed to write network cache to disk.", ex);
                }
            }              
        }

        /// <summary>
        /// Returns the cached WS response if there exists a cache item for the complete
        /// matching curren tnetwork configuration
        /// </summary>
        /// <param name="currentNetworkInterfaces">The current network interfaces</param>
        /// <returns></returns>
        public string? GetCachedWSResponse(List<networkInterface> currentNetworkInterfaces)
        {
            // Built outside the lock because it reads only the caller's list, not shared state.
            List<NetworkCacheAdapterInfo> currentAdapters = GetAdapterInfosFromNetworkInterfaces(currentNetworkInterfaces);
            lock (useCacheContent)
            {
                foreach (NetworkCacheItem item in cacheContent.CachedWSResources)
                {
                    if (IsSameAdapterList(currentAdapters, item.adapters))
                        return item.cachedWSResource;
                }
            }

            // Null also results when the matching item holds a null response, so callers cannot
            // tell that from no match.
            return null;
        }

        /// <summary>
        /// Returns a list of adapter info from the ws data response
        /// </summary>
        /// <param name="wsData"></param>
        /// <returns></returns>
        private List<NetworkCacheAdapterInfo> GetAdapterInfosFromWSData(WSData wsData)
        {
            List<NetworkCacheAdapterInfo> cacheAdapters = new List<NetworkCacheAdapterInfo>();
            // Only mac, gateway mac and gateway ip are copied, so other adapter details never
            // affect which item is reused.
            foreach (networkInterface nInterface in wsData.networking.adapters)
            {
                NetworkCacheAdapterInfo adapterInfo = new NetworkCacheAdapterInfo();
                adapterInfo.mac = nInterface.mac;
                adapterInfo.gateway = new networkValues();
                // Assumes every adapter has a non-null gateway; a null gateway throws here.
                adapterInfo.gateway.mac = nInterface.gateway.mac;
                adapterInfo.gateway.ip = nInterface.gateway.ip;
                cacheAdapters.Add(adapterInfo);
            }
            return cacheAdapters;
        }
        
        /// <summary>
        /// Returns a list of adapter info from network interfaces list.
        /// This is called with the network intefaces and gateway details
        /// of the current network configuration.
        /// </summary>
        /// <param name="currentNetworkInterfaces"></param>
        /// <returns></returns>
        private List<NetworkCacheAdapterInfo> GetAdapterInfosFromNetworkInterfaces(List<networkInterface> currentNetworkInterfaces)
        {
            // Must build the same fields as GetAdapterInfosFromWSData, or stored and current lists
            // would never compare equal.
            List<NetworkCacheAdapterInfo> cacheAdapters = new List<NetworkCacheAdapterInfo>();
            foreach (networkInterface nInterface in currentNetworkInterfaces)
            {
                NetworkCacheAdapterInfo adapterInfo = new NetworkCacheAdapterInfo();
                adapterInfo.mac = nInterface.mac;
                adapterInfo.gateway = new networkValues();
                adapterInfo.gateway.mac = nInterface.gateway.mac;
                adapterInfo.gateway.ip = nInterface.gateway.ip;
                cacheAdapters.Add(adapterInfo);
            }
            return cacheAdapters;
        }

        /// <summary>
        /// Compares two lists by the whole content (number and adapter mac and gateway ip, mac)
        /// </summary>
        /// <param name="list1"></param>
        /// <param name="list2"></param>
        /// <returns></returns>
        private bool IsSameAdapterList(List<NetworkCacheAdapterInfo> list1, List<NetworkCacheAdapterInfo> list2)
        {
            /// Number of adapters differ
            if (list1.Count != list2.Count)
                return false;

            /// Iterate in the first list
            foreach (NetworkCacheAdapterInfo item1 in list1)
            {
                /// Find an item in the second list
                bool found = false;
                // For each adapter in list1 some equal adapter must exist in list2; with
                // duplicates, [A,A] and [A,B] compare equal one way but not the other.
                foreach (NetworkCacheAdapterInfo item2 in list2)
                {
                    /// All three must match
                    if( 0 == String.Compare(item1.mac, item2.mac, true) && 
                        0 == String.Compare(item1.gateway.mac, item2.gateway.mac, true) && 
                        0 == String.Compare(item1.gateway.ip, item2.gateway.ip, true))
                    {
                        found = true;
                        break;
                    }
                }
                /// This item not found in the list2
                if (!found)
                    return false;
            }
            // Two empty lists are equal, so an empty adapter set matches a cached item with no
            // adapters.
            return true;
        }
    }
}
