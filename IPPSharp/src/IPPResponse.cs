/*
 * Builds an IPP response and serializes it with IPPEncoding.WriteMessage: the version, the status
 * in the code field, the request-id, then every group in order. One constructor takes explicit
 * groups. The other answers a request with just the operation attributes group, to which callers
 * add further groups before calling ToBytes.
 */
using System;
using System.Collections.Generic;

namespace IPPSharp
{
    public class IPPResponse
    {
        public Version Version { get; set; }
        public IPPStatus Status { get; set; }
        public int RequestID { get; set; }
        public List<IPPGroup> Groups { get; set; }

        public IPPResponse(int requestId, IPPStatus status, List<IPPGroup> groups)
        {
            // Fixed at 1.1 here, while the request-based constructor copies the request's version.
            Version = new Version(1, 1);
            RequestID = requestId;
            Status = status;
            Groups = groups;
        }

        /// <summary>
        /// Answers request: same version and request-id, and an operation attributes group that
        /// starts with the request's attributes-charset and attributes-natural-language (utf-8 and
        /// en-us when the request has none), as RFC 8011 section 4.1.4.2 asks.
        /// </summary>
        public IPPResponse(IPPRequest request, IPPStatus status)
        {
            Version = request.Version;
            RequestID = request.RequestID;
            Status = status;

            // Only the first operation attributes group is searched, at any position in it. The
            // found attribute instances are put into the response as they are.
            IPPGroup requestOperation = request.Groups.Find(g => g.Type == IPPGroupType.OperationAttributes);
            IPPAttribute charset = requestOperation?.Attributes.Find(a => a.Name == "attributes-charset");
            IPPAttribute language = requestOperation?.Attributes.Find(a => a.Name == "attributes-natural-language");

            Groups = new List<IPPGroup>()
            {
                new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>()
                {
                    charset ?? new IPPAttribute(IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                    language ?? new IPPAttribute(IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us")
                })
            };
        }

        public byte[] ToBytes()
        {
            // The status fills the two-byte code field, so ClientErrorNotFound is written as bytes
            // 04 06.
            return IPPEncoding.WriteMessage(Version, (int)Status, RequestID, Groups);
        }
    }
}
