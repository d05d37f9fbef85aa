using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PixRegistryAccess
{
    /// <summary>
    /// Provides access to the Windows Registry, including the local machine key and its related values
    /// </summary>
    public partial class RegistryKey : IDisposable
    {
        #region Data types for representing keys (value kinds), names and paths
        /// <summary>
        /// Registry value descriptor (new version 2 format)
        /// </summary>
        [SupportedOSPlatform("macos")]
        public class RegistryValueDesc
        {
            /// <summary>
            /// Get the value as a string (always, regardless of the actual data type)
            /// </summary>
            public string Value { get; set; }

            /// <summary>
            /// Get the type of the value
            /// </summary>
            public RegistryValueKind Kind { get; set; }

            /// <summary>
            /// Construct a default instance of this class
            /// </summary>
            public RegistryValueDesc()
            {
                // A default-built descriptor reads as a DWord with empty text, so a caller must
                // set Value before it stands for any real number.
                Value = "";
                Kind = RegistryValueKind.DWord;
            }

            /// <summary>
            /// Construct an instance of this class given settings (constructor parameters)
            /// </summary>
            /// <param name="value">Registry value as a string (always)</param>
            /// <param name="kind">The data type/kind for the registry value</param>
            public RegistryValueDesc(string value, RegistryValueKind kind)
            {
                // Stored as given, with no null or format check; the text is not matched against
                // kind here.
                Value = value;
                Kind = kind;
            }
        }

        /// <summary>
        /// Old version 1 format data for reading Torrario.net registry keys
        /// </summary>
        [SupportedOSPlatform("macos")]
        private class RegistryDataOld
        {
            /// <summary>
            /// Single flat dictionary of all key paths and names
            /// </summary>
            public Dictionary<string, ValueDesc> Values { get; set; }

            /// <summary>
            /// Construct a default instance of this class
            /// </summary>
            public RegistryDataOld()
            {
                // Key paths match ignoring case under the current culture, so two paths that
                // differ only in letter case share one entry.
                Values = new Dictionary<string, ValueDesc>(StringComparer.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// Describing a registry variable (as a sub-data structure to Values)
            /// </summary>
            /// <remarks>
            /// Name of the variable is not known here
            /// </remarks>
            public class ValueDesc
            {
                /// <summary>
                /// Get/set the value
                /// </summary>
                /// <remarks>
                /// Value is translated on import to the new format/registry depending on type
                /// </remarks>
                public string Value { get; set; }

                /// <summary>
                /// Get/set the registry value type
                /// </summary>
                [JsonConverter(typeof(StringEnumConverter))]
                public RegistryValueKind Kind { get; set; }

                /// <summary>
                /// Construct a default instance of this class
                /// </summary>
                public ValueDesc()
                {
                    // Same defaults as RegistryValueDesc: a DWord with empty text. An old-format
                    // entry with no value text therefore stays empty rather than becoming zero.
                    Value = "";
                    Kind = RegistryValueKind.DWord;
                }

                /// <summary>
                /// Construct an instance of this class given settings (constructor parameters)
                /// </summary>
                /// <param name="value">Registry value as a string (always)</param>
                /// <param name="kind">The data type/kind for the registry value</param>
                public ValueDesc(string value, RegistryValueKind kind)
                {
                    // Value stays text for every kind, including numeric and binary kinds.
                    Value = value;
                    Kind = kind;
                }
            }
        }
        #endregion
    }
}
