/*
 * Reads and writes job data as JSON files that carry a salted content checksum. WriteJobData
 * stores a checksum in the object before serializing it. ReadJobData deserializes a file and
 * checks that checksum. To build the HMAC key, both sides combine TenantID with the JSON that has
 * its checksum field empty. Any file that fails to read or verify is deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SimpleLog;
using JobInformation;

namespace ConfigurationUtils
{
    public class JobInfoUtils
    {
        /// <summary>
        /// The salt is 64/8 = 8 bytes and the HMAC key is 256/8 = 32 bytes. Writing and validation
        /// must use the same sizes and Iterations, or stored checksums stop verifying.
        /// </summary>
        private static readonly int SaltBitSize = 64;
        private static readonly int Iterations = 9465;
        private static readonly int KeyBitSize = 256;

        public static void WriteJobData(releaseItem item)
        {
            // The print status is copied in before hashing, so the checksum covers it.
            item.jd.printJobStatus = item.trackinfo.printJobStatus;

            item.jd.ContentCheckSum = CalculateContentCheckSum(item.jd);

            // FileMode.Create truncates any existing file at that path.
            using (FileStream fs = File.Open(item.jd.jdJSONfilename, FileMode.Create, FileAccess.Write))
            {
                // GetBytes never emits the byte-order mark, so the file holds plain UTF-8 JSON.
                byte[] info = new UTF8Encoding(true).GetBytes(JsonConvert.SerializeObject(item.jd));

                // Add some information to the file.
                fs.Write(info, 0, info.Length);
            }
        }

        /// <summary>
        /// Any failure is handled the same way: a missing file, bad JSON or a checksum mismatch.
        /// The method logs, deletes the file if it exists, returns null and fills errorDescription.
        /// On success errorDescription stays null.
        /// </summary>
        public static JobData ReadJobData(string filepath, out string errorDescription)
        {
            JobData jd = null;
            string rawData = null;
            errorDescription = null;
            try
            {
                rawData = File.ReadAllText(filepath);
                jd = JsonConvert.DeserializeObject<JobData>(rawData);
                ValidateContentCheckSum(jd);
            }
            catch (Exception e)
            {
                Log.Error("JobManager: Read JobData Exception {0}", e.Message);
                Log.Error("JobManager: Read JobData Error: {0}", rawData);
                if (!String.IsNullOrEmpty(filepath) && File.Exists(filepath))
                {
                    Log.Error("JobManager: Read JobData Error, delete: path: {0}", filepath);
                    File.Delete(filepath);
                }
                jd = null;
                errorDescription = String.Format("Failed to parse {0} : {1}", filepath, e.Message);
            }

            return jd;
        }

        /// <summary>
        /// The checksum field is emptied before serializing, so the hash covers the same JSON that
        /// validation rebuilds. The salt is random for each call, so identical content gives
        /// different checksums. The result is 32 hash bytes plus 8 salt bytes, which is 40 bytes or
        /// 56 Base64 characters.
        /// </summary>
        private static string CalculateContentCheckSum(JobData jd)
        {
            jd.ContentCheckSum = "";
            string strJd = JsonConvert.SerializeObject(jd);
            //create "random" salt
            Rfc2898DeriveBytes _saltGenerator = new Rfc2898DeriveBytes(PixDefault.DefaultValues.TenantID + strJd, SaltBitSize / 8, Iterations, HashAlgorithmName.SHA1);
            byte[] _salt = _saltGenerator.Salt;
            using (var hmac = new HMACSHA256(_saltGenerator.GetBytes(KeyBitSize / 8)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(strJd));
                //append salt to the hash
                var hashAndSalt = new byte[hash.Length + _salt.Length];
                Buffer.BlockCopy(hash, 0, hashAndSalt, 0, hash.Length);
                Buffer.BlockCopy(_salt, 0, hashAndSalt, hash.Length, _salt.Length);
                return Convert.ToBase64String(hashAndSalt);
            }
        }

        private static void ValidateContentCheckSum(JobData jd)
        {
            if (String.IsNullOrEmpty(jd.ContentCheckSum))
            {
                throw new InvalidDataException("JSON content checksum mismatch");
            }
            byte[] hashAndSalt = Convert.FromBase64String(jd.ContentCheckSum);
            // This only ensures the salt fits. A wrong-length hash part fails the length check in
            // ByteArraysEqual.
            if (hashAndSalt.Length < SaltBitSize / 8)
            {
                throw new InvalidDataException("JSON content checksum mismatch");
            }
            byte[] _salt = new byte[SaltBitSize / 8];
            byte[] hash = new byte[hashAndSalt.Length - _salt.Length];
            Buffer.BlockCopy(hashAndSalt, hashAndSalt.Length - _salt.Length, _salt, 0, _salt.Length);
            Buffer.BlockCopy(hashAndSalt, 0, hash, 0, hash.Length);
            // This mirrors CalculateContentCheckSum. The object handed back to the caller keeps
            // this empty ContentCheckSum.
            jd.ContentCheckSum = "";
            string strJd = JsonConvert.SerializeObject(jd);
            Rfc2898DeriveBytes _saltGenerator = new Rfc2898DeriveBytes(PixDefault.DefaultValues.TenantID + strJd, _salt, Iterations, HashAlgorithmName.SHA1);
            using (var hmac = new HMACSHA256(_saltGenerator.GetBytes(KeyBitSize / 8)))
            {
                var hashTest = hmac.ComputeHash(Encoding.UTF8.GetBytes(strJd));
                if (!ByteArraysEqual(hashTest, hash))
                {
                    throw new InvalidDataException("JSON content checksum mismatch");
                }
            }
        }

        /// <summary>
        /// The lengths are compared first, so arrays of unequal length return false before any
        /// element is indexed.
        /// </summary>
        private static bool ByteArraysEqual(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
