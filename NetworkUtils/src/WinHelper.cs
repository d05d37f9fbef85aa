/*
 * Reads the Windows TCP connection tables through GetExtendedTcpTable in iphlpapi.dll and returns
 * them as lists of managed row structs that carry the owning process ID. The public v4 and v6
 * getters differ only in address family and table class. Each one calls GetTCPConnections, which
 * asks for the buffer size, fills a native buffer, and copies each row out with
 * Marshal.PtrToStructure. The row structs mirror the native layouts field for field. Their
 * properties turn the raw network-order values into IPAddress, port and state values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NetworkUtils
{
    /// <summary>
    /// Helper class which contains Win32 API methods for e.g. getting Network information
    /// </summary>
    [SupportedOSPlatform("windows")]
    static class WinHelper
    {
        #region Win32API constructs
        /// <summary>
        /// Values follow the native MIB_TCP_STATE numbering, so a row's raw state field can be cast
        /// to this enum directly.
        /// </summary>
        public enum MIB_TCP_STATE : int
        {
            MIB_TCP_STATE_CLOSED = 1,
            MIB_TCP_STATE_LISTEN = 2,
            MIB_TCP_STATE_SYN_SENT = 3,
            MIB_TCP_STATE_SYN_RCVD = 4,
            MIB_TCP_STATE_ESTAB = 5,
            MIB_TCP_STATE_FIN_WAIT1 = 6,
            MIB_TCP_STATE_FIN_WAIT2 = 7,
            MIB_TCP_STATE_CLOSE_WAIT = 8,
            MIB_TCP_STATE_CLOSING = 9,
            MIB_TCP_STATE_LAST_ACK = 10,
            MIB_TCP_STATE_TIME_WAIT = 11,
            MIB_TCP_STATE_DELETE_TCB = 12
        }
        const int AF_INET = 2;    // IP_v4 = System.Net.Sockets.AddressFamily.InterNetwork
        /// <summary>
        /// 23 is the Windows AF_INET6 value that GetExtendedTcpTable expects as its ipVersion
        /// argument.
        /// </summary>
        const int AF_INET6 = 23;    // IP_v6 = System.Net.Sockets.AddressFamily.InterNetworkV6
        /// <summary>
        /// Members take the implicit values 0 to 8 in declaration order, which must stay aligned
        /// with the native enumeration. The OWNER_PID classes are the ones whose rows match the
        /// structs below.
        /// </summary>
        private enum TCP_TABLE_CLASS : int
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }


        /// <summary>
        /// Returns 0 on success. With a null or too-small buffer it fails and writes the required
        /// byte count into tcpTableLength.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, TCP_TABLE_CLASS tcpTableType, int reserved = 0);

        #endregion

        #region TCPv4

        /// <summary>
        /// As a C# struct it is laid out sequentially by default, matching the native row: state,
        /// local address, local port, remote address, remote port and owning PID, four bytes each.
        /// </summary>
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            /// <summary>
            /// Held in network byte order, which is the form the IPAddress(long) constructor
            /// expects.
            /// </summary>
            public uint localAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] //internalPort only uses 2 bytes, internalPortPad[2]
            public byte[] localPort;
            public uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] //remotePort only uses 2 bytes, remotePortPad[2]
            public byte[] remotePort;
            public int owningPid;

            // Resolved fields

            public int ProcessId => owningPid;
            public IPAddress LocalAddress => new IPAddress(localAddr);
            /// <summary>
            /// The port sits in the first two bytes in network order. Swapping them for
            /// BitConverter on a little-endian machine turns bytes 0x01, 0xBB into 443.
            /// </summary>
            public ushort LocalPort => BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0);
            public IPAddress RemoteAddress => new IPAddress(remoteAddr);
            public ushort RemotePort => BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0);
            public MIB_TCP_STATE State => (MIB_TCP_STATE)state;
        }

        /// <summary>
        /// The one-element array only describes the shape; GetTCPConnections reads the count from
        /// this struct and walks the rows itself.
        /// </summary>
        public struct MIB_TCPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            public MIB_TCPROW_OWNER_PID[] table;
        }

        public static List<MIB_TCPROW_OWNER_PID> GetAllTCPv4Connections()
        {
            return GetTCPConnections<MIB_TCPROW_OWNER_PID, MIB_TCPTABLE_OWNER_PID>(AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
        }

        public static List<MIB_TCPROW_OWNER_PID> GetListeningTCPv4Connections()
        {
            return GetTCPConnections<MIB_TCPROW_OWNER_PID, MIB_TCPTABLE_OWNER_PID>(AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER);
        }

        /// <summary>
        /// The CONNECTIONS table class leaves out listening sockets; NetworkHelpers further filters
        /// these rows by state.
        /// </summary>
        public static List<MIB_TCPROW_OWNER_PID> GetConnectedTCPv4Connections()
        {
            return GetTCPConnections<MIB_TCPROW_OWNER_PID, MIB_TCPTABLE_OWNER_PID>(AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_CONNECTIONS);
        }

        #endregion

        #region TCPv6

        public struct MIB_TCP6ROW_OWNER_PID
        {
            /// <summary>
            /// 16-byte address in network order, followed by the scope ID that IPAddress needs for
            /// link-local addresses.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] localAddr;
            public uint localScopeId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] remoteAddr;
            public uint remoteScopeId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public uint state;
            public int owningPid;

            // Resolved fields

            public int ProcessId => owningPid;
            public long LocalScopeId => localScopeId;
            public IPAddress LocalAddress => new IPAddress(localAddr, LocalScopeId);
            /// <summary>
            /// Same two-byte swap as the IPv4 row: the first two network-order bytes are reversed
            /// for BitConverter.
            /// </summary>
            public ushort LocalPort => BitConverter.ToUInt16(localPort.Take(2).Reverse().ToArray(), 0);
            public long RemoteScopeId => remoteScopeId;
            public IPAddress RemoteAddress => new IPAddress(remoteAddr, RemoteScopeId);
            public ushort RemotePort => BitConverter.ToUInt16(remotePort.Take(2).Reverse().ToArray(), 0);
            public MIB_TCP_STATE State => (MIB_TCP_STATE)state;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCP6TABLE_OWNER_PID
        {
            public uint dwNumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            public MIB_TCP6ROW_OWNER_PID[] table;
        }

        public static List<MIB_TCP6ROW_OWNER_PID> GetAllTCPv6Connections()
        {
            return GetTCPConnections<MIB_TCP6ROW_OWNER_PID, MIB_TCP6TABLE_OWNER_PID>(AF_INET6, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
        }

        public static List<MIB_TCP6ROW_OWNER_PID> GetListeningTCPv6Connections()
        {
            return GetTCPConnections<MIB_TCP6ROW_OWNER_PID, MIB_TCP6TABLE_OWNER_PID>(AF_INET6, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER);
        }

        public static List<MIB_TCP6ROW_OWNER_PID> GetConnectedTCPv6Connections()
        {
            return GetTCPConnections<MIB_TCP6ROW_OWNER_PID, MIB_TCP6TABLE_OWNER_PID>(AF_INET6, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_CONNECTIONS);
        }

        #endregion

        /// <summary>
        /// Gets all of the current TCP v4 or v6 connections
        /// </summary>
        private static List<IPR> GetTCPConnections<IPR, IPT>(int ipVersion, TCP_TABLE_CLASS tableClass)
        {
            IPR[] tableRows;
            int buffSize = 0;

            // IPT cannot be constrained to expose the count, so it is read by reflection. Every
            // table type used here needs a public uint field named exactly dwNumEntries, or
            // reading the count fails.
            var dwNumEntriesField = typeof(IPT).GetField("dwNumEntries");

            // how much memory do we need?
            uint ret = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, ipVersion, tableClass);
            // The first call, made with no buffer, only reports the required size in buffSize.
            // This allocation uses that size and is released in the finally block, including on
            // the early return.
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffSize);
            try
            {
                ret = GetExtendedTcpTable(tcpTablePtr, ref buffSize, true, ipVersion, tableClass);
                // If the call fails, for example because the table grew between the two calls, an
                // empty list is returned instead of an error.
                if(ret != 0)
                {
                    return new List<IPR>();
                }

                // get the number of entries in the table
                IPT table = (IPT)Marshal.PtrToStructure(tcpTablePtr, typeof(IPT));
                // Rows are copied at the managed size of IPR, so each row struct must marshal to
                // exactly the native row size, or later rows are read from the wrong offsets.
                int rowStructSize = Marshal.SizeOf(typeof(IPR));
                uint numEntries = (uint)dwNumEntriesField.GetValue(table);

                // buffer we will be returning
                tableRows = new IPR[numEntries];

                // Rows start right after the 4-byte dwNumEntries count at the head of the buffer.
                IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + 4);
                for (int i = 0; i < numEntries; i++)
                {
                    IPR tcpRow = (IPR)Marshal.PtrToStructure(rowPtr, typeof(IPR));
                    tableRows[i] = tcpRow;
                    rowPtr = (IntPtr)((long)rowPtr + rowStructSize);   // next entry
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTablePtr);
            }

            if (tableRows == null)
                return new List<IPR>();
            return tableRows.ToList();
        }
    }
}
