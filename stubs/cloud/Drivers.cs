// The cloud stand-in for tests and local runs: driver uploads (UploadDrivers). The client
// reports its driver keys; the stand-in asks for the drivers it does not have, each with an
// upload slot and a finish link, and keeps the finished ones as DriverPackages.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        private static bool sameKey(JObject key, string os, string driverPath, string version, string sha256Hash)
        {
            return (string)key["os"] == os
                && String.Equals(fileName((string)key["driverpath"]), fileName(driverPath), StringComparison.OrdinalIgnoreCase)
                && (string)key["version"] == version
                && String.Equals((string)key["sha256Hash"], sha256Hash, StringComparison.OrdinalIgnoreCase);
        }

        private JObject uploadJson(DriverUpload upload)
        {
            JObject json = (JObject)upload.Key.DeepClone();
            json["uploadUrl"] = BaseUrl + "/storage/drivers/" + upload.Id + "?sig=" + upload.Sig;
            json["finishDriverUpload"] = TenantUrl + "/drivers/uploads/" + upload.Id + "/finish";
            json["uploadHeaders"] = new JObject { ["Content-Type"] = "application/zip" };
            return json;
        }

        private void mapDrivers(WebApplication web)
        {
            // config.driverUpload: {driverkeys: [{os, driverpath, version, sha256Hash}], language}
            // answers the keys the stand-in wants uploaded.
            map(web, "POST", "/api/tenants/{tenant}/drivers/uploads", Need.AnyToken, call =>
            {
                JArray keys = (call.Json() as JObject)?["driverkeys"] as JArray;
                if (keys == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "driverkeys missing");
                }
                JArray wanted = new JArray();
                foreach (JObject key in keys.OfType<JObject>())
                {
                    if (DriverPackages.Any(p => sameKey(key, p.Os, p.DriverPath, p.Version, p.Sha256Hash)))
                    {
                        continue;
                    }
                    DriverUpload upload = DriverUploads.FirstOrDefault(u => sameKey(key, (string)u.Key["os"], (string)u.Key["driverpath"], (string)u.Key["version"], (string)u.Key["sha256Hash"]));
                    if (upload == null)
                    {
                        upload = new DriverUpload { Id = newId(), Key = key, Sig = newSecret() };
                        DriverUploads.Add(upload);
                    }
                    wanted.Add(uploadJson(upload));
                }
                return Answer.Json(200, new JObject { ["driverkeys"] = wanted });
            });

            map(web, "PUT", "/storage/drivers/{id}", Need.None, call =>
            {
                DriverUpload upload = DriverUploads.FirstOrDefault(u => u.Id == call.Route("id"));
                if (upload == null || call.Query("sig") != upload.Sig)
                {
                    return Answer.Error(403, "AUTHENTICATION_FAILED", "Unknown upload or wrong signature");
                }
                upload.Data = call.BodyBytes;
                return Answer.Empty(200);
            });

            // The finish call carries the driver description (infInfo); the uploaded zip becomes a package.
            map(web, "POST", "/api/tenants/{tenant}/drivers/uploads/{id}/finish", Need.AnyToken, call =>
            {
                DriverUpload upload = DriverUploads.FirstOrDefault(u => u.Id == call.Route("id"));
                if (upload == null)
                {
                    return Answer.Error(404, "NOT_FOUND", "Unknown driver upload");
                }
                if (upload.Data == null)
                {
                    return Answer.Error(409, "NOT_UPLOADED", "Nothing was uploaded for this driver");
                }
                DriverPackage package = new DriverPackage
                {
                    Id = newId(),
                    Os = (string)upload.Key["os"],
                    DriverPath = (string)upload.Key["driverpath"],
                    Version = (string)upload.Key["version"],
                    Sha256Hash = (string)upload.Key["sha256Hash"],
                    Data = upload.Data,
                    Info = call.Json() as JObject
                };
                DriverPackages.Add(package);
                DriverUploads.Remove(upload);
                return Answer.Json(200, new JObject
                {
                    ["id"] = package.Id,
                    ["os"] = package.Os,
                    ["driverpath"] = package.DriverPath,
                    ["version"] = package.Version,
                    ["sha256Hash"] = package.Sha256Hash
                });
            });
        }
    }
}
