// The cloud stand-in for tests and local runs: scan jobs (ScanManager). A scan secret the
// cloud gave a scanner is traded for an upload slot in the stand-in's storage (Azure block blob
// or a single PUT as AWS/Google), then finished with the file size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        private string scanUrl(string scanId)
        {
            return TenantUrl + "/scans/" + scanId;
        }

        private JObject scanJson(ScanJob scan)
        {
            bool azure = scan.StoreType == "AZURE_BLOB_STORAGE";
            JObject headers = azure
                ? new JObject { ["x-ms-blob-type"] = "BlockBlob", ["Content-Type"] = "application/octet-stream" }
                : new JObject { ["Content-Type"] = "application/octet-stream" };
            return new JObject
            {
                ["id"] = scan.Id,
                ["storeType"] = scan.StoreType,
                ["uploadLink"] = BaseUrl + "/storage/scans/" + scan.Id + "?sig=" + scan.Sig,
                ["uploadHeaders"] = headers,
                ["uploaded"] = scan.Data != null,
                ["finished"] = scan.Finish != null,
                ["_links"] = new JObject
                {
                    ["self"] = link(scanUrl(scan.Id)),
                    ["px:finishUploads"] = link(scanUrl(scan.Id) + "/finishuploads")
                }
            };
        }

        private void mapScans(WebApplication web)
        {
            // {scanSecret}: a known secret is used up and gives a scan job with its upload slot.
            map(web, "POST", "/api/tenants/{tenant}/scans", Need.AnyToken, call =>
            {
                JObject body = call.Json() as JObject;
                string secret = body == null ? null : (string)body["scanSecret"];
                if (String.IsNullOrEmpty(secret))
                {
                    return Answer.Error(400, "BAD_REQUEST", "scanSecret missing");
                }
                if (!ScanSecrets.Remove(secret))
                {
                    return Answer.Error(404, "SCAN_NOT_FOUND", "Unknown or used scan secret");
                }
                ScanJob scan = new ScanJob { Id = newId(), Secret = secret, StoreType = ScanStoreType, Sig = newSecret() };
                Scans.Add(scan);
                return Answer.Hal(201, scanJson(scan));
            });

            map(web, "POST", "/api/tenants/{tenant}/scans/errors", Need.AnyToken, call =>
            {
                JObject error = call.Json() as JObject;
                if (error == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "A scan error must be a JSON object");
                }
                ScanErrors.Add(error);
                return Answer.Json(201, new JObject { ["id"] = (string)error["id"] });
            });

            // {fileSize, mimeType, pageCount}: accepted when the stored upload has that size.
            map(web, "POST", "/api/tenants/{tenant}/scans/{id}/finishuploads", Need.AnyToken, call =>
            {
                ScanJob scan = Scans.FirstOrDefault(s => s.Id == call.Route("id"));
                JObject body = call.Json() as JObject;
                if (scan == null)
                {
                    return Answer.Error(404, "SCAN_NOT_FOUND", "Unknown scan");
                }
                if (scan.Data == null)
                {
                    return Answer.Error(409, "NOT_UPLOADED", "Nothing was uploaded for this scan");
                }
                if (body == null || (long?)body["fileSize"] != scan.Data.LongLength)
                {
                    return Answer.Error(400, "SIZE_MISMATCH", String.Format("Uploaded {0} bytes", scan.Data.LongLength));
                }
                scan.Finish = body;
                return Answer.Hal(200, scanJson(scan));
            });

            // The storage: Azure blocks (comp=block&blockid=), the block list that commits them
            // (comp=blocklist), or the whole file in one PUT.
            map(web, "PUT", "/storage/scans/{id}", Need.None, call =>
            {
                ScanJob scan = Scans.FirstOrDefault(s => s.Id == call.Route("id"));
                if (scan == null || call.Query("sig") != scan.Sig)
                {
                    return Answer.Error(403, "AUTHENTICATION_FAILED", "Unknown upload or wrong signature");
                }
                string comp = call.Query("comp");
                if (comp == "block")
                {
                    scan.Blocks[call.RawQuery("blockid") ?? String.Empty] = call.BodyBytes;
                    return Answer.Empty(201);
                }
                if (comp == "blocklist")
                {
                    List<string> ids;
                    try
                    {
                        // Every child of the root counts as a block id, whatever its tag. Azure
                        // tells Committed, Uncommitted and Latest apart, but this stub only looks
                        // among the blocks uploaded since the last commit.
                        ids = XDocument.Parse(call.Body).Root.Elements().Select(e => e.Value).ToList();
                    }
                    catch (Exception)
                    {
                        return Answer.Error(400, "INVALID_XML", "Block list is not XML");
                    }
                    if (ids.Any(id => !scan.Blocks.ContainsKey(id)))
                    {
                        return Answer.Error(400, "INVALID_BLOCK_LIST", "The list names a block that was not uploaded");
                    }
                    MemoryStream data = new MemoryStream();
                    foreach (string id in ids)
                    {
                        data.Write(scan.Blocks[id]);
                    }
                    scan.Data = data.ToArray();
                    scan.Blocks.Clear();
                    return Answer.Empty(201);
                }
                // Any other PUT stores the whole body and answers 200, whatever the store type. It
                // does not check the x-ms-blob-type header that Azure's Put Blob requires, and
                // Azure answers that call with 201.
                scan.Data = call.BodyBytes;
                return Answer.Empty(200);
            });
        }
    }
}
