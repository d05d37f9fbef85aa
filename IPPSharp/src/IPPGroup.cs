using System.Collections.Generic;

namespace IPPSharp
{
    /// <summary>
    /// An attribute group (RFC 8010 section 3.1.2): its delimiter tag and its attributes.
    /// </summary>
    public class IPPGroup
    {
        public IPPGroupType Type;
        public List<IPPAttribute> Attributes;

        public IPPGroup(IPPGroupType type) : this(type, new List<IPPAttribute>())
        {
        }

        public IPPGroup(IPPGroupType type, List<IPPAttribute> attributes)
        {
            Type = type;
            Attributes = attributes;
        }

        public void AddAttribute(IPPAttribute attribute)
        {
            Attributes.Add(attribute);
        }
    }
}
