/*
 * Holds a fixed set of string constants, each value spelled exactly like its identifier, in upper
 * case with underscores between words.
 */
using System;

namespace DeviceManagement
{
    /// <summary>
    /// Constants, because DeviceQuery uses them as switch case labels. The Serializable attribute
    /// has no effect here, since a static class has no instances to serialize.
    /// </summary>
    [Serializable]
    public static class Vendor
    {
        /// <summary>
        /// String switch matching is ordinal and case-sensitive, so input must already be upper
        /// case with underscores; a lower-case or spaced value matches no label.
        /// </summary>
        public const string BROTHER = "BROTHER";
        public const string CANON = "CANON";
        public const string CITIZEN = "CITIZEN";
        public const string EPSON = "EPSON";
        /// <summary>
        /// This value differs from the next and from every other constant, so it needs its own case
        /// label.
        /// </summary>
        public const string FUJI_XEROX = "FUJI_XEROX";
        public const string FUJIFILM = "FUJIFILM";
        public const string KATUN = "KATUN";
        public const string HP = "HP";
        public const string KODAK = "KODAK";
        public const string KONICA_MINOLTA = "KONICA_MINOLTA";
        public const string KYOCERA = "KYOCERA";
        public const string LEXMARK = "LEXMARK";
        public const string PANASONIC = "PANASONIC";
        public const string RICOH = "RICOH";
        public const string SAMSUNG = "SAMSUNG";
        public const string SHARP = "SHARP";
        public const string TOSHIBA = "TOSHIBA";
        public const string XEROX = "XEROX";
        public const string MICROSOFT = "MICROSOFT";
        public const string DELL = "DELL";
        public const string DEVELOP = "DEVELOP";
        public const string GENERIC = "GENERIC";
        public const string GESTETNER = "GESTETNER";
        public const string LANIER = "LANIER";
        public const string OKI = "OKI";
        public const string SAVIN = "SAVIN";
        /// <summary>
        /// Const values are copied into calling assemblies at compile time, so changing one means
        /// rebuilding those callers.
        /// </summary>
        public const string UTAX = "UTAX";
    }
}
