/*
 * Declares an exception type that adds nothing beyond System.Exception.
 */
using System;

namespace PixParser
{
    public class ParserStoppedException : System.Exception
    {
        /// <summary>
        /// Only parameterless construction exists, so no message can be given.
        /// </summary>
        public ParserStoppedException() : base() { }
    }
}
