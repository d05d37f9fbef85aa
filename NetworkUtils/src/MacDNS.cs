/*
 * Resolves host names and IPv4 addresses on macOS. It calls libc's gethostbyname, gethostbyaddr
 * and inet_aton through P/Invoke and reads the returned hostent with Marshal. MACGetHostIPs and
 * MACGetHostName retry a failed name lookup once, with ".local" added or removed. Failures are
 * logged and returned as an empty string or null rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NetworkUtils
{
    [SupportedOSPlatform("macos")]
    public class MacDNS
    {
        /// <summary>
        /// Holds one IPv4 address as the 32-bit value inet_aton writes, in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct in_addr
        {
            public int s_addr;
        }
        // C-Struct "HostEnt" for the return value of gethostbyname
        public struct HostEnt
        {
            /// <summary>
            /// Fields follow the C hostent order so PtrToStructure can read it: name, alias list
            /// pointer, address family, address length, and a pointer to a null-terminated array of
            /// address pointers.
            /// </summary>
            public string Name;
            public IntPtr Aliases;
            public int AddrType;
            public int AddrLength;
            public IntPtr AddrList;
        }

        // Imports
        [DllImport("libc", EntryPoint = "gethostbyname", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr gethostbyname(string name);

        [DllImport("libc", EntryPoint = "inet_aton", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr inet_aton(string ipStr, ref in_addr ip);

        [DllImport("libc", EntryPoint = "gethostbyaddr", ExactSpelling = true)]
        public static extern IntPtr gethostbyaddr(ref in_addr ip, int len, int type);

        // C#-wrapper for the gethostbyaddr method
        public static string MACGetHostbyIP(string ipStr)
        {
            // Returns the host name for a dotted IPv4 string, or an empty string when the lookup
            // finds nothing or throws. The address is passed with length 4 and family 2 (AF_INET).
            IntPtr ipHostEntPointer;
            in_addr ip = new in_addr();
            try
            {
                inet_aton(ipStr, ref ip);
                ipHostEntPointer = gethostbyaddr(ref ip, 4 , 2);
                if (ipHostEntPointer == IntPtr.Zero)
                {
                    return string.Empty;
                }

                // The hostent is read at once, because libc may reuse that memory on a later
                // lookup.
                HostEnt ipHostEnt = (HostEnt)Marshal.PtrToStructure(ipHostEntPointer, typeof(HostEnt));
                return ipHostEnt.Name;

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("MACGetHostIPs: Exception: {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the IPv4 addresses for name. The array is empty when the entry has no address
        /// list. The result is null when both spellings fail or an exception is logged.
        /// </summary>
        public static System.Net.IPAddress[] MACGetHostIPs(string name)
        {
            IntPtr hostPointer;
            HostEnt host = new HostEnt();
            try
            {
                hostPointer = gethostbyname(name);
                if (hostPointer == IntPtr.Zero)
                {
                    // Check if the name has ".local" extension or not ..
                    if (name.EndsWith(".local"))
                    {
                        name = name.Replace(".local", "");
                    }
                    else
                    {
                        name = name + ".local";
                    }

                    hostPointer = gethostbyname(name);
                    if (hostPointer == IntPtr.Zero)
                    {
                        return null;
                    }
                }

                System.Collections.Generic.List<System.Net.IPAddress> addrList = new System.Collections.Generic.List<System.Net.IPAddress>();
                try
                {
                    host = (HostEnt)Marshal.PtrToStructure(hostPointer, typeof(HostEnt));
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Debug("MacGetHost, Ex: {0}", ex.Message);
                }
                // Walks the pointer array in IntPtr.Size steps until the null entry. Each entry's
                // AddrLength bytes are copied into one reused buffer and kept only for a 4-byte,
                // family 2 entry.
                if (host.AddrList != IntPtr.Zero)
                {
                    long offSet = host.AddrList.ToInt64();
                    IntPtr addrPtr = IntPtr.Zero;
                    byte[] addrBytes = new byte[host.AddrLength];
                    while (true)
                    {
                        addrPtr = Marshal.ReadIntPtr((IntPtr)offSet);
                        if (addrPtr == IntPtr.Zero)
                        {
                            break;
                        }

                        Marshal.Copy(addrPtr, addrBytes, 0, host.AddrLength);
                        if (host.AddrType == 2 && host.AddrLength == 4)
                        {
                            var ipAddr = new System.Net.IPAddress(addrBytes);
                            addrList.Add(ipAddr);
                        }

                        offSet += IntPtr.Size;
                    }

                }
                return addrList.ToArray();
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("MACGetHostIPs: Exception: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the local host name in whichever form, with or without ".local", gethostbyname
        /// resolves. Returns an empty string when neither resolves, and the name reached so far on
        /// an exception.
        /// </summary>
        public static string MACGetHostName()
        {
            string name = string.Empty;
            try
            {
                name = System.Net.Dns.GetHostName();
                if (gethostbyname(name) == IntPtr.Zero)
                {
                    if (name.EndsWith(".local"))
                    {
                        name = name.Replace(".local", "");
                    }
                    else
                    {
                        name = name + ".local";
                    }

                    if (gethostbyname(name) == IntPtr.Zero)
                    {
                        return string.Empty;
                    }
                }

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("MACGetHostName: Exception: {0}", ex.Message);
            }
            return name;
        }
    }
}
