/*
 * Dispatches what arrives from the cloud connection. proxyMessage routes each frame by its type:
 * task frames go to runTask, data frames go to takeData, and device commands, reconnects and
 * duplicate-workstation notices go to the managers. runTask reads the task's payload and starts
 * the matching manager with a callback that ends in sendResult, which wraps code and result in a
 * taskResult sent under the task's payloadId. takeData applies pushed data and sends no answer,
 * and driver-profiling progress goes to local UI clients through sendToAllUIs.
 */
using System;
using System.Collections.Generic;
using DeviceManagement;
using DriverConfigurationInfo;
using DriverProfile;
using HttpProxyInformation;
using LDAPManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PixDefault;
using PrinterInformation;
using proxyCommunication;
using SimpleLog;
using UploadDrivers;
using ZalnoNix;
using static ProxyConnection.Proxy;

namespace TorrarioService
{
    /// <summary>
    /// The cloud side of the core: frames from the cloud WebSocket. A task (T) or data (D) frame
    /// carries a proxyDataMsg {payloadId, payloadType, payload}; a task's result goes back as
    /// "C|guid|payloadId|{payloadType, errorCode, result}".
    /// </summary>
    public partial class CommProcess
    {
        /// <summary>
        /// Serialized as the JSON of the result frame; result may be any object or null, and
        /// errorCode carries a name, not a number.
        /// </summary>
        private class taskResult
        {
            public string payloadType;
            public string errorCode;
            public object result;
        }

        /// <summary>
        /// Reports every frame as handled, whatever its type. A task or data payload that is not
        /// valid JSON makes the deserialization throw out of this method.
        /// </summary>
        private bool proxyMessage(proxyComm.proxyDataType type, string payload)
        {
            switch (type)
            {
                case proxyComm.proxyDataType.API:
                    runTask(JsonConvert.DeserializeObject<proxyDataMsg>(payload));
                    break;

                case proxyComm.proxyDataType.DATA:
                    takeData(JsonConvert.DeserializeObject<proxyDataMsg>(payload));
                    break;

                case proxyComm.proxyDataType.LOG:
                    Log.Info("Service: Cloud log: {0}", payload);
                    break;

                case proxyComm.proxyDataType.cmdDevCommand:
                    // This bare device command is passed on without a callback; the DEVCOMM task
                    // below is the form that answers with a result.
                    devComm.DevCommRequest(payload);
                    break;

                case proxyComm.proxyDataType.cmdConnect:
                    wsManager.cloudConnectionRestored();
                    break;

                case proxyComm.proxyDataType.duplicateWS:
                    wsManager.proxyDuplicateWS();
                    break;

                default:
                    Log.Debug("Service: Cloud {0}", type);
                    break;
            }
            return true;
        }

        private bool sendResult(string payloadId, string payloadType, DefaultValues.ErrorCodes code, object result)
        {
            // ErrorCodes has seven names for 0, and ToString picks any of them: success is sent as OK.
            taskResult r = new taskResult() { payloadType = payloadType, errorCode = code == DefaultValues.ErrorCodes.OK ? "OK" : code.ToString(), result = result };
            // The frame goes out under the task's payloadId so the cloud can match it. A task with
            // progress sends several frames under one id.
            proxy.sendData(payloadId, JsonConvert.SerializeObject(r));
            return true;
        }

        /// <summary>
        /// A cloud task; its result (or its error) goes back with the task's payloadId.
        /// </summary>
        private void runTask(proxyDataMsg msg)
        {
            string id = msg.payloadId;
            string type = msg.payloadType;
            // Only text starting with a brace after leading blanks is parsed. Any other payload,
            // empty or null included, becomes an empty object, so each p[...] lookup gives null
            // and the nullable casts fall back to their defaults.
            JObject p = string.IsNullOrEmpty(msg.payload) || !msg.payload.TrimStart().StartsWith("{") ? new JObject() : JObject.Parse(msg.payload);
            Log.Info("Service: Cloud task {0} ({1})", type, id);
            switch (type)
            {
                case "LDAP_LOGIN":
                    // The non-nullable casts need their field: a missing port makes the int cast
                    // throw before LoginGetInfo is called. Missing attributes become an empty
                    // list.
                    new LDAPmgr().LoginGetInfo(id, (string)p["method"], (string)p["server"], (int)p["port"], (string)p["userName"], (string)p["password"],
                        p["attributes"]?.ToObject<List<string>>() ?? new List<string>(),
                        (taskId, code, attrs) => sendResult(taskId, type, code, attrs));
                    break;

                case "PROBE":
                    // Progress frames are sent under type plus _PROGRESS, e.g. PROBE_PROGRESS,
                    // always with OK and carrying text with done and total counts; the final
                    // result goes under PROBE.
                    new Probe().probeMain(id, deviceManager, (string)p["SNMPuid"],
                        (taskId, text, done, total) => sendResult(taskId, type + "_PROGRESS", DefaultValues.ErrorCodes.OK, new { text, done, total }),
                        (taskId, code, result) => sendResult(taskId, type, code, result));
                    break;

                case "DEVICE_STATUS":
                    // Absent or null snmpPort, timeout and retry take 161, 2000 and 2; MIB_WALK
                    // below takes the same defaults in a different argument order.
                    deviceManager.getDeviceStatus_V2(p["printer"]?.ToObject<PrinterInfo>(), id, (string)p["method"], (string)p["SNMPuid"], (string)p["ipAddress"],
                        (int?)p["snmpPort"] ?? 161, (int?)p["timeout"] ?? 2000, (int?)p["retry"] ?? 2,
                        (taskId, values, code) => sendResult(taskId, type, code, values));
                    break;

                case "MIB_WALK":
                    deviceManager.doDeviceMIBWalk(id, (string)p["SNMPuid"], (int?)p["timeout"] ?? 2000, (int?)p["retry"] ?? 2, (string)p["startOid"], (string)p["ipAddress"],
                        (int?)p["snmpPort"] ?? 161,
                        (taskId, values, code) => sendResult(taskId, type, code, values));
                    break;

                case "DEVCOMM":
                    // DEVCOMM and DEVCOMM_RICOH get the raw payload text, not the parsed object.
                    devComm.DevCommRequest(id, msg.payload, (taskId, code, result) => sendResult(taskId, type, code, result));
                    break;

                case "DEVCOMM_RICOH":
                    devComm.DevCommRequestRicoh(id, msg.payload, (taskId, code, result) => sendResult(taskId, type, code, result));
                    break;

                case "DRIVER_UPLOAD":
                    {
                        // driverKey must be present: ToObject on a missing token throws a
                        // NullReferenceException out of runTask.
                        driverKey key = p["driverKey"].ToObject<driverKey>();
                        Dictionary<string, string> headers = p["uploadHeaders"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                        // The running OS picks the uploader: the Mac one on macOS, the Windows one
                        // everywhere else. The call is synchronous, so runTask waits for the
                        // upload before the result is sent.
                        DefaultValues.ErrorCodes code = OperatingSystem.IsMacOS()
                            ? UploadDriverMacNew.sendDriver(key, (string)p["uploadUrl"], (string)p["finishDriverUpload"], headers)
                            : UploadDriverWinNew.sendDriver(key, (string)p["uploadUrl"], (string)p["finishDriverUpload"], headers);
                        sendResult(id, type, code, null);
                    }
                    break;

                case "DRIVER_PROFILE":
                    // initConfig, when present, arrives as Base64 and is decoded here; text that
                    // is not Base64 throws a FormatException. Progress goes to every local UI
                    // client as DriverConfiguration_Progress, not to the cloud; only the final
                    // result is sent back.
                    DriverProfiler.startPrinterProfile((string)p["driverName"], (string)p["driverPath"], (string)p["downloadUrl"], (string)p["version"],
                        (bool?)p["allowAutoConfiguration"] ?? false, p["initConfig"] == null ? null : Convert.FromBase64String((string)p["initConfig"]),
                        p["printer"]?.ToObject<PrinterInfo>(), (string)p["queueResId"], id,
                        (taskId, progress) => { sendToAllUIs(UICommunication.UIComm.UItasks.DriverConfiguration_Progress, JsonConvert.SerializeObject(progress)); return true; },
                        (taskId, code, result) => sendResult(taskId, type, code, result));
                    break;

                case "CHECK_NETWORK":
                    wsManager.checkNetwork(id, (taskId, result, code) => sendResult(taskId, type, code, result));
                    break;

                case "PRINTER_LIST":
                    // This callback carries no task id, so the result is sent under the id
                    // captured here.
                    configSync.getPrinterList(id, (result) => sendResult(id, type, DefaultValues.ErrorCodes.OK, result));
                    break;

                case "CONVERT_QUEUES":
                    configSync.convertPrintQueues(id, (taskId, code, result) => sendResult(taskId, type, code, result));
                    break;

                case "UPLOAD_DRIVERS":
                    // Only whether the upload could be started is reported, as OK or
                    // DriverUploadFailed.
                    sendResult(id, type, startDriverUpload() ? DefaultValues.ErrorCodes.OK : DefaultValues.ErrorCodes.DriverUploadFailed, null);
                    break;

                case "PRINTJOB_RELEASE":
                    sendResult(id, type, jobManager.releasePrintJob(msg.payload) ? DefaultValues.ErrorCodes.OK : DefaultValues.ErrorCodes.FAILED, null);
                    break;

                case "PRINTJOB_DELETE":
                    sendResult(id, type, jobManager.deleteJob((string)p["jobId"]) ? DefaultValues.ErrorCodes.OK : DefaultValues.ErrorCodes.FAILED, null);
                    break;

                case "CERTIFICATE_ADD":
                    sendResult(id, type, certManager.AddServerCertificate((string)p["cert"], (string)p["requestId"], (string)p["rootCert"]) ? DefaultValues.ErrorCodes.OK : DefaultValues.ErrorCodes.FAILED, null);
                    break;

                case "CERTIFICATE_REMOVE":
                    sendResult(id, type, certManager.RemoveServerCertificate((string)p["type"], (string)p["hash"]) ? DefaultValues.ErrorCodes.OK : DefaultValues.ErrorCodes.FAILED, null);
                    break;

                case "CERTIFICATE_REVALIDATE":
                    // Revalidation returns nothing, so the task is answered with OK once it
                    // returns.
                    certManager.RevalidateServerCertificate();
                    sendResult(id, type, DefaultValues.ErrorCodes.OK, null);
                    break;

                case "HTTP_PROXY":
                    // The whole payload object is read as HttpProxyInfo; a payload that is not an
                    // object gives one built from the empty object. The answer is OK whenever
                    // SetHttpProxyInfo returns.
                    HttpProxyInfoUtils.SetHttpProxyInfo(p.ToObject<HttpProxyInfo>());
                    sendResult(id, type, DefaultValues.ErrorCodes.OK, null);
                    break;

                default:
                    Log.Error("Service: Unknown cloud task {0} ({1})", type, id);
                    sendResult(id, type, DefaultValues.ErrorCodes.INVALID_ARGUMENT, "Unknown task: " + type);
                    break;
            }
        }

        /// <summary>
        /// Data the cloud pushes: changed resources, printer locks, the workstation.
        /// </summary>
        private void takeData(proxyDataMsg msg)
        {
            Log.Info("Service: Cloud data {0} ({1})", msg.payloadType, msg.payloadId);
            // Pushed data gets no answer; each handler gets the raw payload text, unparsed, and
            // unknown types are only logged.
            switch (msg.payloadType)
            {
                case "RESOURCE_UPDATE":
                    configSync.updateResourceDetails(msg.payload);
                    break;

                case "PRINTER_LOCK":
                    spool.UpdateLock(msg.payload);
                    break;

                case "WORKSTATION":
                    wsManager.proxyWSChanged(msg.payload);
                    break;

                default:
                    Log.Error("Service: Unknown cloud data {0} ({1})", msg.payloadType, msg.payloadId);
                    break;
            }
        }

        private void sendToAllUIs(UICommunication.UIComm.UItasks task, string data)
        {
            // The task's enum value becomes the message id, and the text is sent as UTF-8 bytes to
            // every connected UI client.
            compServer.SendMessage(CompCommunication.CompCommServer.ALLClients, (int)task, System.Text.Encoding.UTF8.GetBytes(data));
        }
    }
}
