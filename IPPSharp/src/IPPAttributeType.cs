namespace IPPSharp
{
    /// <summary>
    /// Value tags of RFC 8010 section 3.5.2: out-of-band values (0x10-0x1F), integer types
    /// (0x20-0x2F), octetString types (0x30-0x3F) and character-string types (0x40-0x5F).
    /// </summary>
    public enum IPPAttributeType
    {
        Unsupported = 0x10,
        Unknown = 0x12,
        NoValue = 0x13,
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        OctetString = 0x30,
        DateTime = 0x31,
        Resolution = 0x32,
        RangeOfInteger = 0x33,
        BegCollection = 0x34,
        TextWithLanguage = 0x35,
        NameWithLanguage = 0x36,
        EndCollection = 0x37,
        TextWithoutLanguage = 0x41,
        NameWithoutLanguage = 0x42,
        Keyword = 0x44,
        URI = 0x45,
        URIScheme = 0x46,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49,
        MemberAttrName = 0x4A
    }
}
