// Small replacement of the HalClient.Net parser (HAL+JSON), written from its callers in this
// repository over Newtonsoft.Json; only what they call is here.
using System;
using System.Collections.Generic;

namespace HalClient.Net.Parser
{
    /// <summary>
    /// A parsed HAL resource; the three dictionaries are never null, a missing section is empty.
    /// </summary>
    public abstract class ResourceObjectBase
    {
        internal readonly Dictionary<string, IEnumerable<LinkObject>> links = new Dictionary<string, IEnumerable<LinkObject>>();
        internal readonly Dictionary<string, IEnumerable<EmbeddedResourceObject>> embedded = new Dictionary<string, IEnumerable<EmbeddedResourceObject>>();
        internal readonly Dictionary<string, StateValue> state = new Dictionary<string, StateValue>();

        public IReadOnlyDictionary<string, IEnumerable<LinkObject>> Links
        {
            get { return links; }
        }

        public IReadOnlyDictionary<string, IEnumerable<EmbeddedResourceObject>> Embedded
        {
            get { return embedded; }
        }

        public IReadOnlyDictionary<string, StateValue> State
        {
            get { return state; }
        }
    }

    public sealed class RootResourceObject : ResourceObjectBase
    {
    }

    public sealed class EmbeddedResourceObject : ResourceObjectBase
    {
    }

    public class LinkObject
    {
        public LinkObject(Uri href)
        {
            Href = href;
        }

        /// <summary>
        /// Relative or absolute; null when the href is missing or not a valid URI.
        /// </summary>
        public Uri Href { get; }
    }

    public class StateValue
    {
        public StateValue(string name, string value, string type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; }

        /// <summary>
        /// The value as text; objects and arrays are JSON text.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// The JSON type of the value (Newtonsoft JTokenType name: String, Integer, Boolean, Null,
        /// Object, Array, ...).
        /// </summary>
        public string Type { get; }
    }
}
