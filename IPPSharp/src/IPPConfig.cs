using PrinterInformation;
using System.Collections.Generic;
using System.Linq;

namespace IPPSharp
{
    public class IPPConfig
    {

        /// <summary>
        /// Instance list, so every IPPConfig starts from its own copy of these defaults and the
        /// constructor appends to that copy only. The initializer runs before the constructor body,
        /// so the generic attributes always come first and the printer-specific ones follow in the
        /// order the constructor adds them.
        /// </summary>
        public List<IPPAttribute> values = new List<IPPAttribute>()
        {
            // First some generic stuff...
            new IPPAttribute(IPPAttributeType.Charset, "charset-configured", "utf-8"),
            new IPPAttribute(IPPAttributeType.Charset, "charset-supported", "utf-8"),
            new IPPAttribute(IPPAttributeType.NaturalLanguage, "natural-language-configured", "en-us"),
            new IPPAttribute(IPPAttributeType.NaturalLanguage, "generated-natural-language-supported", "en-us"),
            new IPPAttribute(IPPAttributeType.Keyword, "pdl-override-supported", "not-attempted"),
            new IPPAttribute(IPPAttributeType.Keyword, "uri-security-supported", "none"),
            new IPPAttribute(IPPAttributeType.Keyword, "uri-authentication-supported", "none"),
            new IPPAttribute(IPPAttributeType.Enum, "printer-state", IPPPrinterState.Idle),
            new IPPAttribute(IPPAttributeType.Keyword, "printer-state-reasons", "none"),
            new IPPAttribute(IPPAttributeType.Boolean,"printer-is-accepting-jobs", true),

            new IPPAttribute(IPPAttributeType.Integer, "queued-job-count", 0),

            // Copies...
            new IPPAttribute(IPPAttributeType.Integer, "copies-default", 1),
            new IPPAttribute(IPPAttributeType.RangeOfInteger, "copies-supported", new [] { 1, 9999 }),
            new IPPAttribute(IPPAttributeType.Boolean, "page-ranges-supported", true),
            new IPPAttribute(IPPAttributeType.Keyword, "pdf-versions-supported", "adobe-1.4"),

            // Operations we support...
            new IPPAttribute(IPPAttributeType.Keyword, "ipp-versions-supported", "1.1"),
            new IPPAttribute(IPPAttributeType.Keyword, "ipp-features-supported", "airprint-1.3"),

            // Raster printing technology we support...
            new IPPAttribute(IPPAttributeType.Keyword, "urf-supported", "V1.3"),

            new IPPAttribute(IPPAttributeType.Enum, "operations-supported", IPPOperation.PrintJob,
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.PrintURI),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.ValidateJob),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.CreateJob),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.SendDocument),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.SendURI),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.CancelJob),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.JobAttributes),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.PausePrinter),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.ResumePrinter),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.PurgeJobs),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.GetJobs),
                             new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.GetPrinterAttributes)),

            // Document formats we support...
            new IPPAttribute(IPPAttributeType.MimeMediaType, "document-format-supported", "application/octet-stream",
                             new IPPAttribute(IPPAttributeType.MimeMediaType, null, "application/pdf")),
            new IPPAttribute(IPPAttributeType.MimeMediaType, "document-format-default", "application/pdf"),

            // Compressions we support...
            new IPPAttribute(IPPAttributeType.Keyword, "compression-supported", "none",
                             new IPPAttribute(IPPAttributeType.Keyword, null, "gzip"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "deflate")),
            new IPPAttribute(IPPAttributeType.Keyword, "compression-default", "none"),

            // Scaling options we support...
            new IPPAttribute(IPPAttributeType.Keyword, "print-scaling-supported", "auto",
                             new IPPAttribute(IPPAttributeType.Keyword, null, "fill"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "none")),
            new IPPAttribute(IPPAttributeType.Keyword, "print-scaling-default", "auto"),

            // Mopria extensions
            new IPPAttribute(IPPAttributeType.Keyword, "identify-actions-supported", "flash",
                             new IPPAttribute(IPPAttributeType.Keyword, null, "display"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "sound")),
            new IPPAttribute(IPPAttributeType.Keyword, "identify-actions-default", "flash"),

            // Job creation attributes
            new IPPAttribute(IPPAttributeType.Keyword, "job-creation-attributes-supported", "copies",
                             new IPPAttribute(IPPAttributeType.Keyword, null, "sides"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "orientation-requested"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-col"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "job-name"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "page-ranges"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "output-mode"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "output-bin"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "print-color-mode")),

            new IPPAttribute(IPPAttributeType.Keyword, "media-col-supported", "media-type",
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-size"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-top-margin"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-left-margin"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-right-margin"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-bottom-margin"),
                             new IPPAttribute(IPPAttributeType.Keyword, null, "media-source")),

            new IPPAttribute(IPPAttributeType.BegCollection, "media-col-default", null, new IPPAttribute[]
            {
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-size"),
                new IPPAttribute(IPPAttributeType.BegCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700), // A4
                new IPPAttribute(IPPAttributeType.EndCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-top-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-bottom-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-left-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-right-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null)
            }),

            new IPPAttribute(IPPAttributeType.BegCollection, "media-col-ready", null, new IPPAttribute[]
            {
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-size"),
                new IPPAttribute(IPPAttributeType.BegCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700), // A4
                new IPPAttribute(IPPAttributeType.EndCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-top-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-bottom-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-left-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-right-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-source"),
                new IPPAttribute(IPPAttributeType.Keyword,null,"tray"),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-type"),
                new IPPAttribute(IPPAttributeType.NameWithoutLanguage,null,"stationary"),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null)
            }),
        };


        /// <summary>
        /// Appends the printer-specific attributes to values. prt is dereferenced without a check,
        /// so it must not be null. Without a printeruri the list gets no printer-uri-supported, and
        /// printer-uuid falls back to a fixed value that every such instance shares.
        /// </summary>
        public IPPConfig(PrinterInfo prt, string printeruri = null)
        {

            if (printeruri != null)
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.URI, "printer-uri-supported", printeruri));
                string uuid = printeruri.Split('/').LastOrDefault();
                this.values.Add(new IPPAttribute(IPPAttributeType.URI, "printer-uuid", $"urn:uuid:{uuid}"));
            }
            else
            {
                // Fixed fallback identifier, so every instance built without a URI reports the
                // same printer-uuid.
                this.values.Add(new IPPAttribute(IPPAttributeType.URI, "printer-uuid", "urn:uuid:12864f3f-ca65-484a-afac-d40625b3abab"));
            }
            this.values.Add(new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "printer-name", prt.name));

            // The comparison is with true, so any other value takes the monochrome branch. Clients
            // then see one coherent set of colour attributes, with color-supported matching the
            // colour modes offered.
            if (prt.colorSupport == true)
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.Boolean, "color-supported", true));
                // Both print-color-mode-supported and output-mode-supported list the same three
                // modes. Keep them in step, since output-mode and print-color-mode are both listed
                // in job-creation-attributes-supported.
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "print-color-mode-supported", "auto",
            new IPPAttribute(IPPAttributeType.Keyword, null, "color"),
            new IPPAttribute(IPPAttributeType.Keyword, null, "monochrome")));
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "output-mode-supported", "auto",
            new IPPAttribute(IPPAttributeType.Keyword, null, "color"),
            new IPPAttribute(IPPAttributeType.Keyword, null, "monochrome")));
            }
            else
            {
                // Monochrome printers advertise a single mode for both attributes, so a client
                // offering colour has nothing to select.
                this.values.Add(new IPPAttribute(IPPAttributeType.Boolean, "color-supported", false));
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "print-color-mode-supported", "monochrome"));
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "output-mode-supported", "monochrome"));
            }
            // As with colour, only true enables the two two-sided options. Anything else reports
            // one-sided alone.
            if (prt.duplexSupport == true)
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "sides-supported", "one-sided",
            new IPPAttribute(IPPAttributeType.Keyword, null, "two-sided-long-edge"),
            new IPPAttribute(IPPAttributeType.Keyword, null, "two-sided-short-edge")));
            }
            else
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.Keyword, "sides-supported", "one-sided"));
            }
           
            // Location and model are added only when they hold text. Null and empty values leave
            // the attribute out of the response entirely, rather than sending an empty one.
            if(!string.IsNullOrEmpty(prt.location))
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.TextWithoutLanguage, "printer-location", prt.location));
            }
            if (!string.IsNullOrEmpty(prt.model))
            {
                this.values.Add(new IPPAttribute(IPPAttributeType.TextWithoutLanguage, "printer-make-and-model", prt.model));
            }
        }

        /// <summary>
        /// Static list shared by all instances, and it is not added to values anywhere here. In its
        /// collections every member name carries the MemberAttrName tag with its value following,
        /// as in the instance list above.
        /// Each BegCollection must be matched by its EndCollection, and nested media-size
        /// collections open and close inside their parent. Sizes are in hundredths of a millimetre,
        /// so 21000 x 29700 is 210 x 297 mm, and each margin of 423 is 4.23 mm.
        /// media-size-supported lists the same A4 size twice, as two collections. The second is
        /// opened by an explicit BegCollection after the first EndCollection.
        /// </summary>
        public static List<IPPAttribute> mediaColDefaultValues = new List<IPPAttribute>()
        {
            new IPPAttribute(IPPAttributeType.Keyword,"media-col-supported", "media-type",
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-size"),
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-top-margin"),
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-left-margin"),
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-right-margin"),
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-bottom-margin"),
                new IPPAttribute(IPPAttributeType.Keyword, null,"media-source")),
            new IPPAttribute(IPPAttributeType.BegCollection,"media-col-default", null, new IPPAttribute[]
            {
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-type"),
                new IPPAttribute(IPPAttributeType.Keyword,null,"stationary"),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-size"),
                new IPPAttribute(IPPAttributeType.BegCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-top-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-bottom-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-left-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-right-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-source"),
                new IPPAttribute(IPPAttributeType.Keyword,null,"auto"),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null)
            }),
            new IPPAttribute(IPPAttributeType.BegCollection,"media-col-ready", null, new IPPAttribute[]
            {
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-type"),
                new IPPAttribute(IPPAttributeType.Keyword,null,"stationary"),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-size"),
                new IPPAttribute(IPPAttributeType.BegCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-top-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-bottom-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-left-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-right-margin"),
                new IPPAttribute(IPPAttributeType.Integer,null,423),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"media-source"),
                new IPPAttribute(IPPAttributeType.Keyword,null,"auto"),
                new IPPAttribute(IPPAttributeType.EndCollection,null,null)
            }),
            new IPPAttribute(IPPAttributeType.Integer,"media-bottom-margin-supported",423),
            new IPPAttribute(IPPAttributeType.Integer,"media-left-margin-supported",423),
            new IPPAttribute(IPPAttributeType.Integer,"media-right-margin-supported",423),
            new IPPAttribute(IPPAttributeType.Integer,"media-top-margin-supported",423),
            new IPPAttribute(IPPAttributeType.Keyword,"media-source-supported","auto"),
            new IPPAttribute(IPPAttributeType.Keyword,"media-type-supported","stationery",new IPPAttribute(IPPAttributeType.Keyword,null,"envelope")),
            new IPPAttribute(IPPAttributeType.BegCollection,"media-size-supported", null,
                new IPPAttribute(IPPAttributeType.MemberAttrName, null, "x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700),
                new IPPAttribute(IPPAttributeType.EndCollection, null, null),
                new IPPAttribute(IPPAttributeType.BegCollection, null, null),

                new IPPAttribute(IPPAttributeType.MemberAttrName, null, "x-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,21000),
                new IPPAttribute(IPPAttributeType.MemberAttrName,null,"y-dimension"),
                new IPPAttribute(IPPAttributeType.Integer,null,29700),
                new IPPAttribute(IPPAttributeType.EndCollection, null, null)
            )
        };

    }
}
