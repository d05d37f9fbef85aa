/*
 * Scans binary PCL XL in chunks, keeping its progress in fields so that a value, an array or a
 * data block can straddle Feed calls. After the text header line, every byte is a tag: data-type
 * tags start collecting bytes into buffer, attribute tags apply the last collected value to
 * JobFacts, data-length tags and long arrays set skip, and EndPage adds a page. Collected moves a
 * collection through its stages (array element type, length, then data), and Number decodes buffer
 * by type and byte order. An ESC byte sets Ended and is left unread; an unknown tag throws
 * ParserStoppedException.
 */
using System;
using System.Text;
using JobInformation;

namespace PixParser
{
    /// <summary>
    /// PCL XL (binary bindings): walks data types, attributes and embedded data, counts EndPage
    /// operators and reads the page attributes.
    /// </summary>
    internal class PclXlScanner
    {
        private enum Collect { Value, ArrayTag, ArrayLength, ArrayData, Attribute, DataLength }

        private const byte EndPage = 0x44;

        /// <summary>
        /// True until the LF that ends the text header line.
        /// </summary>
        private bool header = true;
        private bool bindingRead;
        /// <summary>
        /// Taken from the first header byte and used by Number for every multi-byte value.
        /// </summary>
        private bool littleEndian;
        /// <summary>
        /// Holds the bytes being collected; its 32 bytes also cap the byte arrays kept as text, and
        /// longer arrays are skipped.
        /// </summary>
        private readonly byte[] buffer = new byte[32];
        /// <summary>
        /// need is the number of bytes the current collection waits for (0 means none), and have is
        /// how many of them have arrived.
        /// </summary>
        private int need;
        private int have;
        private Collect collecting;
        /// <summary>
        /// The data-type tag that Number decodes buffer with; attribute and length tags set it to
        /// the matching plain type.
        /// </summary>
        private int type;
        private int elementSize;
        private long skip;
        /// <summary>
        /// lastValue and lastText hold the value that came before an attribute tag; lastText is
        /// null after a number, so MediaSize can tell a name array from an enumeration.
        /// </summary>
        private long lastValue;
        private string lastText;

        public bool Ended { get; private set; }

        public int Feed(byte[] data, int i, int end, JobFacts facts)
        {
            while (i < end && !Ended)
            {
                if (header)
                {
                    // ") HP-PCL XL;..." up to LF; ')' is the low-byte-first binding
                    if (!bindingRead)
                    {
                        // The binding byte is read only once, at the very first byte of the
                        // stream.
                        littleEndian = data[i] == ')';
                        bindingRead = true;
                    }
                    // Consumes bytes up to and including the LF.
                    header = data[i++] != '\n';
                    continue;
                }
                if (skip > 0)
                {
                    int n = (int)Math.Min(skip, end - i);
                    skip -= n;
                    i += n;
                    continue;
                }
                if (need > 0)
                {
                    // Bytes are copied one at a time, so a value split across chunks resumes where
                    // it stopped.
                    buffer[have++] = data[i++];
                    if (have == need)
                    {
                        need = 0;
                        Collected(facts);
                    }
                    continue;
                }
                byte tag = data[i];
                // The ESC is checked before i advances, so the returned index points at the ESC.
                if (tag == 0x1B)
                {
                    // UEL: leave the ESC for PJL detection
                    Ended = true;
                    break;
                }
                i++;
                Tag(tag, facts);
            }
            return i;
        }

        // ubyte, uint16, uint32, sint16, sint32, real32
        private static readonly int[] Sizes = { 1, 2, 4, 2, 4, 4 };

        private static int Size(int tag)
        {
            // The low three bits index Sizes, e.g. tag 0xC4 gives index 4, a 4-byte sint32; 6 and
            // 7 have no size and stop the parse.
            if ((tag & 0x07) >= Sizes.Length)
            {
                throw new ParserStoppedException();
            }
            return Sizes[tag & 0x07];
        }

        private void Start(Collect what, int count)
        {
            collecting = what;
            need = count;
            have = 0;
            // A zero count comes from an empty array; Collected then runs at once with null facts,
            // which ArrayData never reads.
            if (count == 0)
            {
                Collected(null);
            }
        }

        private void Tag(byte tag, JobFacts facts)
        {
            // NUL and whitespace bytes between tags are passed over.
            if (tag == 0x00 || (tag >= 0x09 && tag <= 0x0D) || tag == 0x20)
            {
                return;
            }
            if (tag == EndPage)
            {
                facts.AddPages(1);
            }
            else if (tag >= 0x41 && tag <= 0xBF)
            {
                // other operators
            }
            else if (tag >= 0xC0 && tag <= 0xC5)
            {
                // The tag is kept so that Number knows the size and sign of the value.
                type = tag;
                Start(Collect.Value, Size(tag));
            }
            else if (tag >= 0xC8 && tag <= 0xCD)
            {
                // An array tag gives the element size; the next byte is the data-type tag of the
                // array's length, collected as ArrayTag.
                elementSize = Size(tag);
                Start(Collect.ArrayTag, 1);
            }
            else if (tag >= 0xD0 && tag <= 0xD5)
            {
                // These tags are followed by two values of the given size, skipped unread, e.g.
                // 0xD1 skips 2 × 2 = 4 bytes.
                skip = 2 * Size(tag);
            }
            else if (tag >= 0xE0 && tag <= 0xE5)
            {
                // Four values of the given size are skipped, e.g. 0xE2 skips 4 × 4 = 16 bytes.
                skip = 4 * Size(tag);
            }
            else if (tag == 0xF8 || tag == 0xF9)
            {
                // 0xF8 carries a one-byte attribute id read as ubyte, and 0xF9 a two-byte id read
                // as uint16.
                type = tag == 0xF8 ? 0xC0 : 0xC1;
                Start(Collect.Attribute, tag == 0xF8 ? 1 : 2);
            }
            else if (tag == 0xFA || tag == 0xFB)
            {
                // 0xFA has a four-byte length read as uint32, and 0xFB a one-byte length; the data
                // itself is then skipped.
                type = tag == 0xFA ? 0xC2 : 0xC0;
                Start(Collect.DataLength, tag == 0xFA ? 4 : 1);
            }
            else
            {
                throw new ParserStoppedException();
            }
        }

        private void Collected(JobFacts facts)
        {
            switch (collecting)
            {
                case Collect.Value:
                    lastValue = Number();
                    lastText = null;
                    break;
                case Collect.ArrayTag:
                    // The length has its own data-type tag, which sets how many length bytes to
                    // collect.
                    type = buffer[0];
                    Start(Collect.ArrayLength, Size(type));
                    break;
                case Collect.ArrayLength:
                    long length = Number();
                    // Only byte arrays that fit buffer are kept as text; other arrays are skipped
                    // and leave an empty lastText, which PaperByName refuses.
                    if (elementSize == 1 && length <= buffer.Length)
                    {
                        Start(Collect.ArrayData, (int)length);
                    }
                    else
                    {
                        // A negative length leaves skip at or below zero, so nothing is skipped.
                        skip = length * elementSize;
                        lastText = string.Empty;
                    }
                    break;
                case Collect.ArrayData:
                    // Trailing NULs are trimmed so that padded names still match.
                    lastText = Encoding.ASCII.GetString(buffer, 0, have).TrimEnd('\0');
                    break;
                case Collect.Attribute:
                    Attribute(Number(), facts);
                    // lastText is cleared after each attribute, so a name does not carry over to a
                    // later numeric attribute.
                    lastText = null;
                    break;
                case Collect.DataLength:
                    skip = Number();
                    break;
            }
        }

        private long Number()
        {
            int size = Size(type);
            ulong u = 0;
            for (int k = 0; k < size; k++)
            {
                // Builds the value in the binding's byte order, e.g. bytes 01 02 read as uint16
                // give 0x0201 with little-endian binding and 0x0102 otherwise.
                u |= (ulong)buffer[littleEndian ? k : size - 1 - k] << (8 * k);
            }
            switch (type & 0x07)
            {
                case 3:
                    // Signed types are sign-extended, e.g. FF FF as sint16 gives -1.
                    return (short)u;
                case 4:
                    return (int)u;
                case 5:
                    // A real32 is reinterpreted from its bits and truncated toward zero, e.g. 2.9
                    // gives 2.
                    return (long)BitConverter.Int32BitsToSingle((int)u);
                default:
                    return (long)u;
            }
        }

        private void Attribute(long id, JobFacts facts)
        {
            switch (id)
            {
                case 0x25: // MediaSize: enumeration or name
                    // A name array goes to PaperByName; otherwise the last number is taken as a
                    // MediaSize enumeration.
                    if (lastText != null)
                    {
                        facts.PaperByName(lastText);
                        break;
                    }
                    PaperSize? paper = PaperOf(lastValue);
                    if (paper != null)
                    {
                        facts.Paper = paper;
                    }
                    break;
                case 0x28: // Orientation
                    // 1 and 3 set landscape; every other value sets portrait.
                    facts.SetOrientation(lastValue == 1 || lastValue == 3);
                    break;
                case 0x31: // PageCopies
                    facts.SetCopies(lastValue);
                    break;
                case 0x34: // SimplexPageMode
                    // Tumble is left as it was, but Apply ignores it while duplex is off.
                    facts.DuplexOn = false;
                    break;
                case 0x35: // DuplexPageMode: 0 is horizontal (short edge) binding
                    facts.DuplexOn = true;
                    facts.Tumble = lastValue == 0;
                    break;
            }
        }

        /// <summary>The paper of a MediaSize enumeration; null for a size not listed.</summary>
        private static PaperSize? PaperOf(long value)
        {
            switch (value)
            {
                case 0:
                    return PaperSize.LETTER;
                case 1:
                    return PaperSize.LEGAL;
                case 2:
                    return PaperSize.A4;
                case 3:
                    return PaperSize.EXECUTIVE;
                case 4:
                    return PaperSize.TABLOID;
                case 5:
                    return PaperSize.A3;
                case 6:
                    return PaperSize.COM10;
                case 7:
                    return PaperSize.MONARCH;
                case 9:
                    return PaperSize.DL;
                case 10:
                    return PaperSize.JISB4;
                case 11:
                    return PaperSize.JISB5;
                case 16:
                    return PaperSize.A5;
                case 17:
                    return PaperSize.A6;
                default:
                    return null;
            }
        }
    }
}
