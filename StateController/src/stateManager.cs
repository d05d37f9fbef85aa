/*
 * Combines per-sender status reports into one overall state: each caller stores its own value
 * under a sender name, and every report recomputes the worst (highest-numbered) value across all
 * senders, along with a bit mask of which values are present. When either of these changes, the
 * callback registered through initialize receives the old and new worst values and the old and new
 * masks. sendCurrentState pushes the current aggregate with no change check. The byte-array
 * helpers read a state and a mask back out of a packed buffer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using SimpleLog;

namespace StateController
{
    public class stateManager
    {
        /// <summary>
        /// Holds the latest value reported by each sender, so a repeated sender overwrites its
        /// earlier report. Locking this dictionary also guards lastState and lastStateValues inside
        /// setState.
        /// </summary>
        static Dictionary<string, stateValue> states = new Dictionary<string, stateValue>();
        /// <summary>
        /// Takes the previous worst, new worst, previous mask and new mask, in that order; its
        /// return value is ignored.
        /// </summary>
        private static Func<int, int, int, int, bool> setStateFunc = null;
        static stateValue lastState = stateValue.initial;
        /// <summary>
        /// Bit n is set when at least one sender reports the value numbered n.
        /// </summary>
        static int lastStateValues = 0;

        /// <summary>
        /// Until this is called, reports are still recorded but no notification is sent.
        /// </summary>
        public static bool initialize(Func<int, int, int, int, bool> _setState)
        {
            setStateFunc = _setState;
            return true;
        }
        /// <summary>
        /// Higher numbers count as worse. Aliases share a number, so they have the same severity
        /// and set the same mask bit.
        /// </summary>
        public enum stateValue
        {
            initial = 0,///< Initial state during setup
            stateOK,///< Everything is working
            stateOutsideNetwork,///< in a network that doesn't belong to me
            stateNoNetwork,///< Not able to connect to any network
            failedToConnect,///< Not able to connect to the server
            Sleep,///< Computer is in sleep mode
            online = stateOK,
            STATE_READY = stateOK,
            NO_PIX_ERROR = stateOK,
            outsideNetwork = stateOutsideNetwork,
            networkDown = stateNoNetwork,
            STATE_DISCONNECTD = failedToConnect,
            LAST_PROXY_ERROR = failedToConnect
        } ;

        public static void setState(string sender, stateValue state)
        {
            bool needUpdate = false;
            stateValue lastWorst = stateValue.stateOK, newWorst = stateValue.stateOK;
            int lastValues = 0, newValues = 0;

            lock (states)
            {
                if (states.ContainsKey(sender))
                {
                    states[sender] = state;
                }
                else
                {
                    states.Add(sender, state);
                }

                // I set this to Okay because it gets changed almost always.
                stateValue newState = stateValue.stateOK;
                int states_or = 0;
                foreach(KeyValuePair<string, stateValue> kvp in states)
                {
                    // Starting from stateOK means initial never wins as worst. Example: senders at
                    // stateOK (1) and failedToConnect (4) give a worst of 4 and a mask of 2 | 16 =
                    // 18.
                    if (kvp.Value > newState)
                        newState = kvp.Value;
                    states_or = states_or | (1 << (int)kvp.Value);
                }
                Log.Info("StateManager: Last: {0}, Curr: {1}, LastValues: {2}, CurrValues: {3}", lastState, newState, "" + Convert.ToString(lastStateValues, 2).PadLeft(8, '0'), Convert.ToString(states_or, 2).PadLeft(8, '0'));
                // A second sender reporting an already-present value changes neither the worst
                // value nor the mask, so no callback follows.
                if (newState != lastState || states_or != lastStateValues)
                {
                    needUpdate = true;
                    newWorst = newState;
                    lastWorst = lastState;
                    newValues = states_or;
                    lastValues = lastStateValues;
                    lastState = newState;
                    lastStateValues = states_or;
                }
            }
            // The callback runs outside the lock, using values copied while the lock was held.
            if (needUpdate && setStateFunc != null)
            {
                setStateFunc((int)lastWorst, (int)newWorst, lastValues, newValues);
            }
        }
        public static void sendCurrentState()
        {
            stateValue newState = stateValue.stateOK;
            int states_or = 0;
            lock (states)
            {
                foreach (KeyValuePair<string, stateValue> kvp in states)
                {
                    if (kvp.Value > newState)
                        newState = kvp.Value;
                    states_or = states_or | (1 << (int)kvp.Value);
                }
            }
            if (setStateFunc != null)
            {
                // Old and new arguments are identical, so the receiver gets a full refresh instead
                // of a transition.
                setStateFunc((int)newState, (int)newState, states_or, states_or);
            }
        }
        /// <summary>
        /// Reads the first four bytes as an Int32. A null or empty buffer returns stateOK, and 1 to
        /// 3 bytes make BitConverter throw, which is logged and also returns stateOK.
        /// </summary>
        public static stateValue getState(byte[] state)
        {
            stateValue sval = stateValue.stateOK;
            int ival = -1;
            try {
                if (state != null && state.Length > 0) {
                    ival = BitConverter.ToInt32(state, 0);
                    sval = (stateValue)ival;
                }
            } catch(Exception e)
            {
                Log.Debug("StateManager: Not able to convert state: {0}, len: {1}, ex: {2}", ival, state.Length, e.Message);
            }
            return sval;
        }

        /// <summary>
        /// Reads the mask from bytes 4 to 7. Returns -1 when the buffer is null or shorter than 8
        /// bytes.
        /// </summary>
        public static int getStateValues(byte[] state)
        {
            int values = -1;
            try
            {
                if (state != null && state.Length >= 8)
                {
                    values = BitConverter.ToInt32(state, 4);
                }
            }
            catch (Exception e)
            {
                Log.Debug("StateManager: Not able to convert state: {0}, len: {1}, ex: {2}", values, state.Length, e.Message);
            }
            return values;
        }

        /// <summary>
        /// Returns the worst value cached by the last setState call that saw a change;
        /// sendCurrentState does not update it.
        /// </summary>
        public static stateValue getState()
        {
            return lastState;
        }
    }
}
