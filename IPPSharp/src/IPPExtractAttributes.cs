using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IPPSharp
{
    /// <summary>
    /// Reads stored attribute groups (group tags and attributes, up to end-of-attributes or the end
    /// of the stream) and returns the attributes of all groups in order.
    /// </summary>
    public class IPPExtractAttributes
    {
        private List<IPPAttribute> attributes;

        public IPPExtractAttributes(MemoryStream stream)
        {
            List<IPPGroup> groups = new List<IPPGroup>();
            IPPEncoding.ReadGroups(stream, groups);
            attributes = groups.SelectMany(g => g.Attributes).ToList();
        }

        public List<IPPAttribute> getExtractedAttr()
        {
            return attributes;
        }
    }
}
