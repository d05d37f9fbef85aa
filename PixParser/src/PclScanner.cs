/*
 * Scans PCL 5 bytes with a state machine that can be fed in chunks: the state, the digits of the
 * pending value and the count of binary bytes still to skip all live in fields between Feed calls.
 * Printable text marks the page as having content, and form feeds count pages. Each escape
 * sequence is split into a parameter character, an optional group letter, a value and a command
 * letter, which Command turns into job facts or a skip over binary data. Feed returns the index
 * where it stopped, which is before end once ESC % ... X sets Ended.
 */
using System;
using System.Globalization;
using System.Text;
using JobInformation;

namespace PixParser
{
    /// <summary>
    /// PCL 5: walks the escape sequences, skips their binary data, and counts a page per form
    /// feed, or per reset / end of job when something was put on the page.
    /// </summary>
    internal class PclScanner
    {
        /// <summary>
        /// Text is page data, Escape follows an ESC byte, Group may take a lower-case group letter,
        /// and Value collects digits until a command letter arrives.
        /// </summary>
        private enum State { Text, Escape, Group, Value }

        private State state;
        /// <summary>
        /// The 0x21–0x2F byte after ESC, such as '&amp;' or '*'; it stays in force for every
        /// command chained in the same sequence.
        /// </summary>
        private char parameterized;
        private char group;
        private readonly StringBuilder value = new StringBuilder();
        /// <summary>
        /// Binary bytes still to pass over; the count can run across later Feed calls.
        /// </summary>
        private long skip;
        /// <summary>
        /// Cleared whenever a page is counted, so a form feed followed by ESC E counts one page,
        /// not two.
        /// </summary>
        private bool content;

        public bool Ended { get; private set; }

        public int Feed(byte[] data, int i, int end, JobFacts facts)
        {
            while (i < end && !Ended)
            {
                if (skip > 0)
                {
                    // Skips as much as this chunk holds and leaves the rest of the count for the
                    // next call.
                    int n = (int)Math.Min(skip, end - i);
                    skip -= n;
                    i += n;
                    continue;
                }
                byte b = data[i++];
                switch (state)
                {
                    case State.Text:
                        if (b == 0x1B)
                        {
                            state = State.Escape;
                        }
                        else if (b == 0x0C)
                        {
                            // A form feed counts a page even when nothing was put on it, unlike
                            // Finish.
                            facts.AddPages(1);
                            content = false;
                        }
                        else if (b >= 0x20)
                        {
                            // Control bytes other than ESC and form feed, such as CR and LF, do
                            // not mark the page.
                            content = true;
                        }
                        break;

                    case State.Escape:
                        // Only these bytes open a parameterized sequence; any other byte ends a
                        // two-character escape.
                        if (b >= 0x21 && b <= 0x2F)
                        {
                            parameterized = (char)b;
                            group = '\0';
                            value.Clear();
                            state = State.Group;
                        }
                        else
                        {
                            // ESC E (reset) counts a pending page before going back to text.
                            if (b == 'E')
                            {
                                Finish(facts);
                            }
                            state = State.Text;
                        }
                        break;

                    case State.Group:
                        state = State.Value;
                        // A byte in 0x60–0x7E is the group; any other byte is already a digit or
                        // the command and is handled by Parameter.
                        if (b >= 0x60 && b <= 0x7E)
                        {
                            group = (char)b;
                            break;
                        }
                        Parameter(b, facts);
                        break;

                    case State.Value:
                        Parameter(b, facts);
                        break;
                }
            }
            return i;
        }

        /// <summary>
        /// A page with content that was not ejected by a form feed still prints.
        /// </summary>
        public void Finish(JobFacts facts)
        {
            if (content)
            {
                facts.AddPages(1);
                content = false;
            }
        }

        private void Parameter(byte b, JobFacts facts)
        {
            if ((b >= '0' && b <= '9') || b == '+' || b == '-' || b == '.')
            {
                // Values are capped at 32 characters, so a long run of digits keeps the builder
                // small; the extra digits are dropped.
                if (value.Length < 32)
                {
                    value.Append((char)b);
                }
                return;
            }
            // A byte outside the command range abandons the sequence and returns to text.
            if (b < 0x40 || b > 0x7E)
            {
                state = State.Text;
                return;
            }
            // No digits, or text that does not parse, give 0, and the fraction is truncated, e.g.
            // "2.7" gives 2.
            double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
            long n = (long)v;
            value.Clear();
            char command = char.ToUpperInvariant((char)b);
            // A lower-case command (above 0x5E) means more commands with the same parameter and
            // group follow, e.g. ESC&l1s2X sets duplex and then copies; an upper-case command ends
            // the sequence.
            state = b <= 0x5E ? State.Text : State.Value;
            Command(command, n, facts);
        }

        private void Command(char command, long n, JobFacts facts)
        {
            // W commands and ESC&p#X are followed by n bytes of data, which are skipped so they
            // are not read as escapes or text; a negative n skips nothing.
            if (command == 'W' || (parameterized == '&' && group == 'p' && command == 'X'))
            {
                skip = Math.Max(0, n);
                // Only *b and &p data mark the page as having content; other W data does not.
                content |= (parameterized == '*' && group == 'b') || group == 'p';
                return;
            }
            if (parameterized == '%' && command == 'X')
            {
                // UEL: back to PJL
                Finish(facts);
                // Ended stops Feed at this point and leaves the remaining bytes to the caller.
                Ended = true;
                return;
            }
            if (parameterized == '*' && group == 'r' && command == 'U')
            {
                // A value of 1 sets monochrome; anything else, including 0 when no digits were
                // sent, sets color.
                facts.Color = n != 1;
                return;
            }
            // All remaining commands handled here belong to the &l group.
            if (parameterized != '&' || group != 'l')
            {
                return;
            }
            switch (command)
            {
                case 'X':
                    facts.SetCopies(n);
                    break;
                case 'S':
                    // 0 turns duplex off, 2 turns it on with Tumble, and 1 or any other non-zero
                    // value turns it on without Tumble.
                    facts.DuplexOn = n != 0;
                    facts.Tumble = n == 2;
                    break;
                case 'O':
                    // 1 and 3 set landscape; every other value sets portrait.
                    facts.SetOrientation(n == 1 || n == 3);
                    break;
                case 'A':
                    // A size missing from PaperOf leaves the earlier paper in place.
                    PaperSize? paper = PaperOf(n);
                    if (paper != null)
                    {
                        facts.Paper = paper;
                    }
                    break;
            }
        }

        /// <summary>The paper of a page size command (ESC &amp;l#A); null for a size not listed.</summary>
        private static PaperSize? PaperOf(long value)
        {
            switch (value)
            {
                case 1:
                    return PaperSize.EXECUTIVE;
                case 2:
                    return PaperSize.LETTER;
                case 3:
                    return PaperSize.LEGAL;
                case 6:
                    return PaperSize.TABLOID;
                case 25:
                    return PaperSize.A5;
                case 26:
                    return PaperSize.A4;
                case 27:
                    return PaperSize.A3;
                case 45:
                    return PaperSize.JISB5;
                case 46:
                    return PaperSize.JISB4;
                case 80:
                    return PaperSize.MONARCH;
                case 81:
                    return PaperSize.COM10;
                case 90:
                    return PaperSize.DL;
                case 100:
                    return PaperSize.B5;
                default:
                    return null;
            }
        }
    }
}
