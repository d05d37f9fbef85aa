using System;
using TorrarioDiscover;
using static PixDefault.DefaultValues;

namespace WSConfigurationInfo
{
    /// <summary>
    /// An event for WSManager's queue, with the data the event carries.
    /// </summary>
    public class WSEvent
    {
        /// <summary>
        /// The order is the row order of WSManager's state table (stateEvent[(int)ID, state]):
        /// a new member goes where its row is.
        /// </summary>
        public enum WSEventID
        {
            CreateWS,
            TestWS,
            CreateOrTestOK,
            CreateNotOK,
            TestNotOK,
            ClientRFOK,
            ClientRFNotOK,
            UpdateWS,
            UpdateWSOK,
            UpdateWSNotOK,
            WSRemoved,
            PDPTimeout,
            PDPDataRecieved,
            PDPEvent,
            NewNetwork,
            Timeout,
            TimeoutMacAdapter,
            DuplicateWS,
            CheckNetwork,
            ForceUpdate,
            tenantChanged,
            ConnectivityRestored
        }

        public WSEventID ID;
        // Server backoff of a failed call in ms; 0 or less means use the fixed retry delay.
        public int backoffMs;
        public string JSON;
        public PDP.discoverPkt pkt;
        public string taskId;
        // Answers a CheckNetwork task: (taskId, result JSON, error code).
        public Func<string, string, ErrorCodes, bool> taskCB;

        public WSEvent(WSEventID id)
        {
            ID = id;
        }

        public WSEvent(WSEventID id, int _backoffMs)
        {
            ID = id;
            backoffMs = _backoffMs;
        }

        public WSEvent(WSEventID id, PDP.discoverPkt _pkt)
        {
            ID = id;
            pkt = _pkt;
        }

        public WSEvent(WSEventID id, string _JSON)
        {
            ID = id;
            JSON = _JSON;
        }

        public WSEvent(WSEventID id, string _taskId, Func<string, string, ErrorCodes, bool> _taskCB)
        {
            ID = id;
            taskId = _taskId;
            taskCB = _taskCB;
        }
    }
}
