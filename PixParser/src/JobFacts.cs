/*
 * Holds the job settings that the print-data scanners find, in fields that stay null until
 * something is found. Scanners write through AddPages, SetCopies, SetOrientation, PaperByName,
 * PaperBySize or the fields directly, and a later write replaces an earlier one, except Pages,
 * which adds up. Apply copies only the fields that are set onto a JobInfo, so it should run after
 * scanning has finished.
 */
using System;
using System.Globalization;
using JobInformation;

namespace PixParser
{
    /// <summary>
    /// What the print data tells about the job; null where it tells nothing, so Apply keeps the
    /// values the job already has (from IPP).
    /// </summary>
    internal class JobFacts
    {
        // Sheet sizes in points, short side first.
        private static readonly (double W, double H, PaperSize Paper)[] Sizes =
        {
            (842, 1191, PaperSize.A3),
            (595, 842, PaperSize.A4),
            (420, 595, PaperSize.A5),
            (298, 420, PaperSize.A6),
            (709, 1001, PaperSize.B4),
            (499, 709, PaperSize.B5),
            (729, 1032, PaperSize.JISB4),
            (516, 729, PaperSize.JISB5),
            (612, 792, PaperSize.LETTER),
            (612, 1008, PaperSize.LEGAL),
            (522, 756, PaperSize.EXECUTIVE),
            (792, 1224, PaperSize.TABLOID),
            (396, 612, PaperSize.STATEMENT),
        };

        /// <summary>
        /// Unlike the other fields, a null here is not skipped by Apply: it writes UNKNOWN over the
        /// job's value.
        /// </summary>
        public JobPDL? Pdl;
        public int? Pages;
        public int? Copies;
        public bool? DuplexOn;
        /// <summary>
        /// Only read when DuplexOn is true, where it picks short-edge over long-edge binding.
        /// </summary>
        public bool Tumble;
        public bool? Color;
        public bool? Collate;
        public PaperSize? Paper;
        public string Orientation;
        public string Title;
        public string JobName;

        public void AddPages(int pages)
        {
            // Counts of zero or less are ignored; the first positive call turns null into that
            // count, e.g. AddPages(3) then AddPages(2) gives 5.
            if (pages > 0)
            {
                Pages = (Pages ?? 0) + pages;
            }
        }

        public void SetCopies(string value)
        {
            // Text that is not an integer in the invariant culture leaves Copies unchanged.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                SetCopies(n);
            }
        }

        public void SetCopies(long n)
        {
            // The range check comes before the cast, so values of zero or less and values too
            // large for int are dropped rather than wrapped, e.g. 4294967297 would otherwise cast
            // to 1.
            if (n > 0 && n <= int.MaxValue)
            {
                Copies = (int)n;
            }
        }

        public void SetOrientation(bool landscape)
        {
            Orientation = (landscape ? printOrientation.LANDSCAPE : printOrientation.PORTRAIT).ToString();
        }

        /// <summary>
        /// PJL, PostScript and PCL XL paper names (A4, Letter, LETTER, Ledger...).
        /// </summary>
        public bool PaperByName(string name)
        {
            // Trimming and upper-casing let " a4 " and "Letter" reach the enum names A4 and
            // LETTER.
            string key = name.Trim().ToUpperInvariant();
            if (key == "LEDGER")
            {
                key = "TABLOID";
            }
            // The letter test keeps digit strings out, since Enum.TryParse also accepts numbers;
            // names starting with UNKNOWN never replace a known paper.
            if (key.Length > 0 && char.IsLetter(key[0]) && !key.StartsWith("UNKNOWN") && Enum.TryParse(key, true, out PaperSize p))
            {
                Paper = p;
                return true;
            }
            return false;
        }

        public void PaperBySize(double width, double height)
        {
            // Sorting the two sides ignores orientation, so a box of 842 by 595 matches A4 just as
            // 595 by 842 does.
            double w = Math.Min(width, height);
            double h = Math.Max(width, height);
            foreach (var s in Sizes)
            {
                // A 3-point tolerance absorbs rounding, e.g. 595.28 by 841.89 matches (595, 842);
                // when nothing matches, Paper keeps its earlier value.
                if (Math.Abs(s.W - w) <= 3 && Math.Abs(s.H - h) <= 3)
                {
                    Paper = s.Paper;
                    return;
                }
            }
        }

        public void Apply(JobInfo ji)
        {
            ji.pdl = Pdl ?? JobPDL.UNKNOWN;
            if (Pages != null)
            {
                ji.pageCount = Pages;
            }
            if (Copies != null)
            {
                ji.copies = Copies;
            }
            if (DuplexOn != null)
            {
                ji.duplex = DuplexOn;
                // true with Tumble gives SHORT_EDGE, true without it gives LONG_EDGE, and false
                // gives NONE.
                ji.extDuplex = DuplexOn.Value ? (Tumble ? printDuplex.SHORT_EDGE : printDuplex.LONG_EDGE) : printDuplex.NONE;
            }
            if (Color != null)
            {
                ji.color = Color;
            }
            if (Collate != null)
            {
                ji.collate = Collate.Value;
            }
            if (Paper != null)
            {
                ji.paperSize = Paper;
            }
            if (Orientation != null)
            {
                ji.orientation = Orientation;
            }
            // An empty Title counts as missing; when both are empty, documentName stays as it was.
            string name = string.IsNullOrEmpty(Title) ? JobName : Title;
            if (!string.IsNullOrEmpty(name))
            {
                ji.documentName = name;
            }
        }
    }
}
