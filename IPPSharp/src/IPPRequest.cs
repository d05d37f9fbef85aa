using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace IPPSharp
{
    /// <summary>
    /// An IPP request read from a stream. The stream is left just after the end-of-attributes
    /// tag, where the document data (if any) starts.
    /// </summary>
    public class IPPRequest
    {
        public Version Version { get; private set; }
        public IPPOperation Operation { get; private set; }
        public int RequestID { get; private set; }
        public List<IPPGroup> Groups { get; private set; }

        /// <summary>
        /// RFC 8011 section 4.1: IPP major version 1 or 2, a request-id above 0, and an operation
        /// attributes group first that starts with attributes-charset and
        /// attributes-natural-language; also false when the stream ended before the attributes did.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Throws "Unknown operation type" for an operation-id this library does not know, with the
        /// request-id in its Data["request-id"].
        /// </summary>
        public IPPRequest(Stream stream)
        {
            Groups = new List<IPPGroup>();

            byte[] header = IPPEncoding.ReadExactly(stream, 8);
            Version = new Version(header[0], header[1]);
            int operation = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            RequestID = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));
            if (!Enum.IsDefined(typeof(IPPOperation), operation))
            {
                throw new Exception("Unknown operation type") { Data = { ["request-id"] = RequestID } };
            }
            Operation = (IPPOperation)operation;

            bool complete;
            try
            {
                complete = IPPEncoding.ReadGroups(stream, Groups);
            }
            catch (EndOfStreamException)
            {
                complete = false;
            }

            IsValid = complete
                && (Version.Major == 1 || Version.Major == 2)
                && RequestID > 0
                && Groups.Count > 0
                && Groups[0].Type == IPPGroupType.OperationAttributes
                && Groups[0].Attributes.Count >= 2
                && Groups[0].Attributes[0].Name == "attributes-charset"
                && Groups[0].Attributes[1].Name == "attributes-natural-language";
        }
    }
}
