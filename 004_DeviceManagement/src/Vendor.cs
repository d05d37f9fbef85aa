using System;

namespace DeviceManagement
{
    /// <summary>
    /// Static readonly fields, not const, so other assemblies read the current value at run time
    /// instead of copying it in at compile time. The Serializable attribute has no effect here,
    /// since a static class has no instances to serialize.
    /// </summary>
    [Serializable]
    public static class Vendor
    {
        /// <summary>
        /// Each value equals its field name, so comparisons are case-sensitive and ordinal unless
        /// callers normalise input first.
        /// </summary>
        public static readonly string BROTHER = "BROTHER";
        public static readonly string CANON = "CANON";
        public static readonly string CITIZEN = "CITIZEN";
        public static readonly string EPSON = "EPSON";
        public static readonly string FUJI_XEROX = "FUJI_XEROX";
        public static readonly string FUJIFILM = "FUJIFILM";
        public static readonly string KATUN = "KATUN";
        public static readonly string HP = "HP";
        public static readonly string KODAK = "KODAK";
        public static readonly string KONICA_MINOLTA = "KONICA_MINOLTA";
        public static readonly string KYOCERA = "KYOCERA";
        public static readonly string LEXMARK = "LEXMARK";
        public static readonly string PANASONIC = "PANASONIC";
        public static readonly string RICOH = "RICOH";
        public static readonly string SAMSUNG = "SAMSUNG";
        public static readonly string SHARP = "SHARP";
        public static readonly string TOSHIBA = "TOSHIBA";
        public static readonly string XEROX = "XEROX";
        public static readonly string MICROSOFT = "MICROSOFT";
        public static readonly string DELL = "DELL";
        public static readonly string DEVELOP = "DEVELOP";
        public static readonly string GENERIC = "GENERIC";
        public static readonly string GESTETNER = "GESTETNER";
        public static readonly string LANIER = "LANIER";
        public static readonly string OKI = "OKI";
        public static readonly string SAVIN = "SAVIN";
        public static readonly string UTAX = "UTAX";
    }
}
