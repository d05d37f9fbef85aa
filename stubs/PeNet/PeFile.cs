// Small replacement of the PeNet library, written from its callers in this repository
// (ExternalJobMonitorManager); only what they call is here.
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using PeNet.FileParser;

namespace PeNet
{
    /// <summary>
    /// A parsed PE file: the headers needed to find its Authenticode signature and to check it.
    /// The file must stay open (not disposed) while the properties are read.
    /// </summary>
    public class PeFile
    {
        private const ushort Pe32Magic = 0x10B;
        private const ushort Pe32PlusMagic = 0x20B;
        private const ushort WinCertRevision2 = 0x0200;
        private const ushort WinCertTypePkcsSignedData = 0x0002;
        private const int SecurityDirectoryIndex = 4;
        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";

        private readonly MMFile _file;
        private readonly long _checkSumOffset;
        private readonly long _securityDirectoryOffset;
        private readonly uint _certificateTableOffset;
        private readonly uint _certificateTableSize;

        private bool _authenticodeParsed;
        private AuthenticodeInfo? _authenticodeInfo;
        private bool? _hasValidAuthenticodeSignature;

        private PeFile(MMFile file, long checkSumOffset, long securityDirectoryOffset, uint certificateTableOffset, uint certificateTableSize)
        {
            _file = file;
            _checkSumOffset = checkSumOffset;
            _securityDirectoryOffset = securityDirectoryOffset;
            _certificateTableOffset = certificateTableOffset;
            _certificateTableSize = certificateTableSize;
        }

        /// <summary>
        /// Returns false (and null) when the file is not a PE file: no "MZ" DOS header, no
        /// "PE\0\0" signature at e_lfanew, or an optional header that is neither PE32 nor PE32+.
        /// </summary>
        public static bool TryParse(MMFile file, out PeFile? peFile)
        {
            peFile = null;
            try
            {
                if (file == null || file.Length < 0x40 || file.ReadUShort(0) != 0x5A4D)
                {
                    return false;
                }
                long ntHeaders = file.ReadUInt(0x3C);
                if (ntHeaders + 24 > file.Length || file.ReadUInt(ntHeaders) != 0x00004550)
                {
                    return false;
                }
                ushort sizeOfOptionalHeader = file.ReadUShort(ntHeaders + 4 + 16);
                long optionalHeader = ntHeaders + 24;
                if (optionalHeader + 2 > file.Length)
                {
                    return false;
                }
                ushort magic = file.ReadUShort(optionalHeader);
                long dataDirectories;
                long numberOfRvaAndSizesOffset;
                if (magic == Pe32Magic)
                {
                    numberOfRvaAndSizesOffset = optionalHeader + 92;
                    dataDirectories = optionalHeader + 96;
                }
                else if (magic == Pe32PlusMagic)
                {
                    numberOfRvaAndSizesOffset = optionalHeader + 108;
                    dataDirectories = optionalHeader + 112;
                }
                else
                {
                    return false;
                }
                if (numberOfRvaAndSizesOffset + 4 > file.Length || numberOfRvaAndSizesOffset + 4 > optionalHeader + sizeOfOptionalHeader)
                {
                    return false;
                }

                long checkSumOffset = optionalHeader + 64;
                long securityDirectoryOffset = dataDirectories + SecurityDirectoryIndex * 8;
                uint certificateTableOffset = 0;
                uint certificateTableSize = 0;
                uint numberOfRvaAndSizes = file.ReadUInt(numberOfRvaAndSizesOffset);
                if (numberOfRvaAndSizes > SecurityDirectoryIndex
                    && securityDirectoryOffset + 8 <= optionalHeader + sizeOfOptionalHeader
                    && securityDirectoryOffset + 8 <= file.Length)
                {
                    // The security directory holds a file offset, not an RVA.
                    certificateTableOffset = file.ReadUInt(securityDirectoryOffset);
                    certificateTableSize = file.ReadUInt(securityDirectoryOffset + 4);
                }
                else
                {
                    securityDirectoryOffset = -1;
                }
                peFile = new PeFile(file, checkSumOffset, securityDirectoryOffset, certificateTableOffset, certificateTableSize);
                return true;
            }
            catch (Exception)
            {
                peFile = null;
                return false;
            }
        }

        /// <summary>
        /// The Authenticode signature from the certificate table, or null when the file has none
        /// or it is not a PKCS#7 SignedData (WIN_CERTIFICATE revision 2.0, type PKCS_SIGNED_DATA).
        /// </summary>
        public AuthenticodeInfo? AuthenticodeInfo
        {
            get
            {
                if (!_authenticodeParsed)
                {
                    _authenticodeInfo = ParseAuthenticodeInfo();
                    _authenticodeParsed = true;
                }
                return _authenticodeInfo;
            }
        }

        /// <summary>
        /// True when the PKCS#7 signature verifies (signature only: no chain or time check) and the
        /// hash it signs equals the Authenticode hash of this file.
        /// </summary>
        public bool HasValidAuthenticodeSignature
        {
            get
            {
                if (_hasValidAuthenticodeSignature == null)
                {
                    _hasValidAuthenticodeSignature = CheckAuthenticodeSignature();
                }
                return _hasValidAuthenticodeSignature.Value;
            }
        }

        private bool HasCertificateTable()
        {
            return _securityDirectoryOffset >= 0
                && _certificateTableOffset != 0
                && _certificateTableSize >= 8
                && (long)_certificateTableOffset + _certificateTableSize <= _file.Length
                && _certificateTableOffset >= _securityDirectoryOffset + 8;
        }

        private AuthenticodeInfo? ParseAuthenticodeInfo()
        {
            if (!HasCertificateTable())
            {
                return null;
            }
            try
            {
                uint length = _file.ReadUInt(_certificateTableOffset);
                ushort revision = _file.ReadUShort(_certificateTableOffset + 4);
                ushort certificateType = _file.ReadUShort(_certificateTableOffset + 6);
                if (revision != WinCertRevision2 || certificateType != WinCertTypePkcsSignedData
                    || length <= 8 || length > _certificateTableSize)
                {
                    return null;
                }
                byte[] pkcs7 = new byte[length - 8];
                _file.Read(_certificateTableOffset + 8, pkcs7, pkcs7.Length);
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(pkcs7);
                return new AuthenticodeInfo(signedCms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool CheckAuthenticodeSignature()
        {
            AuthenticodeInfo? info = AuthenticodeInfo;
            if (info == null)
            {
                return false;
            }
            try
            {
                SignedCms signedCms = info.SignedData;
                if (signedCms.ContentInfo.ContentType.Value != SpcIndirectDataOid)
                {
                    return false;
                }
                signedCms.CheckSignature(true);

                byte[] signedHash = ReadIndirectDataDigest(signedCms.ContentInfo.Content);
                HashAlgorithmName algorithm;
                switch (signedHash.Length)
                {
                    case 16:
                        algorithm = HashAlgorithmName.MD5;
                        break;
                    case 20:
                        algorithm = HashAlgorithmName.SHA1;
                        break;
                    case 32:
                        algorithm = HashAlgorithmName.SHA256;
                        break;
                    case 48:
                        algorithm = HashAlgorithmName.SHA384;
                        break;
                    case 64:
                        algorithm = HashAlgorithmName.SHA512;
                        break;
                    default:
                        return false;
                }
                byte[] fileHash = ComputeAuthenticodeHash(algorithm);
                return fileHash.SequenceEqual(signedHash);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// SpcIndirectDataContent ::= SEQUENCE { data SpcAttributeTypeAndOptionalValue,
        /// messageDigest DigestInfo }, DigestInfo ::= SEQUENCE { digestAlgorithm
        /// AlgorithmIdentifier, digest OCTET STRING }.
        /// </summary>
        private static byte[] ReadIndirectDataDigest(byte[] content)
        {
            AsnReader reader = new AsnReader(content, AsnEncodingRules.BER);
            AsnReader indirectData = reader.ReadSequence();
            indirectData.ReadEncodedValue();
            AsnReader digestInfo = indirectData.ReadSequence();
            digestInfo.ReadEncodedValue();
            return digestInfo.ReadOctetString();
        }

        /// <summary>
        /// Hashes the whole file except the CheckSum field, the certificate table's data directory
        /// entry and the certificate table itself.
        /// </summary>
        private byte[] ComputeAuthenticodeHash(HashAlgorithmName algorithm)
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(algorithm))
            {
                long certificateTableEnd = (long)_certificateTableOffset + _certificateTableSize;
                HashRange(hash, 0, _checkSumOffset);
                HashRange(hash, _checkSumOffset + 4, _securityDirectoryOffset);
                HashRange(hash, _securityDirectoryOffset + 8, _certificateTableOffset);
                HashRange(hash, certificateTableEnd, _file.Length);
                return hash.GetHashAndReset();
            }
        }

        private void HashRange(IncrementalHash hash, long start, long end)
        {
            byte[] buffer = new byte[64 * 1024];
            long position = start;
            while (position < end)
            {
                int count = (int)Math.Min(buffer.Length, end - position);
                _file.Read(position, buffer, count);
                hash.AppendData(buffer, 0, count);
                position += count;
            }
        }
    }
}
