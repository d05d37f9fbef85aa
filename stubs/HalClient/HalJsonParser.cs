// Small replacement of the HalClient.Net parser (HAL+JSON), written from its callers in this
// repository over Newtonsoft.Json; only what they call is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HalClient.Net.Parser
{
    /// <summary>
    /// Reads a HAL document: "_links" become LinkObjects, "_embedded" become
    /// EmbeddedResourceObjects (recursively), every other property becomes a StateValue.
    /// </summary>
    public class HalJsonParser
    {
        /// <summary>
        /// Throws ArgumentNullException for null or empty text, JsonReaderException for text that
        /// is not a JSON object, FormatException for a link or embedded entry that is not an object.
        /// </summary>
        public RootResourceObject ParseResource(string json)
        {
            if (String.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            JObject obj;
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // Dates stay the text the server sent.
                reader.DateParseHandling = DateParseHandling.None;
                obj = JObject.Load(reader);
            }

            RootResourceObject root = new RootResourceObject();
            fill(root, obj);
            return root;
        }

        private static void fill(ResourceObjectBase res, JObject obj)
        {
            foreach (JProperty prop in obj.Properties())
            {
                if (prop.Name == "_links")
                {
                    foreach (KeyValuePair<string, List<JObject>> rel in relations(prop))
                    {
                        List<LinkObject> links = new List<LinkObject>();
                        foreach (JObject link in rel.Value)
                        {
                            links.Add(new LinkObject(makeUri(link["href"])));
                        }
                        res.links[rel.Key] = links;
                    }
                }
                else if (prop.Name == "_embedded")
                {
                    foreach (KeyValuePair<string, List<JObject>> rel in relations(prop))
                    {
                        List<EmbeddedResourceObject> embedded = new List<EmbeddedResourceObject>();
                        foreach (JObject item in rel.Value)
                        {
                            EmbeddedResourceObject emb = new EmbeddedResourceObject();
                            fill(emb, item);
                            embedded.Add(emb);
                        }
                        res.embedded[rel.Key] = embedded;
                    }
                }
                else
                {
                    res.state[prop.Name] = new StateValue(prop.Name, text(prop.Value), prop.Value.Type.ToString());
                }
            }
        }

        /// <summary>
        /// The relations of "_links" or "_embedded" in document order; a relation holds one object
        /// or an array of objects, a null relation is left out.
        /// </summary>
        private static List<KeyValuePair<string, List<JObject>>> relations(JProperty section)
        {
            List<KeyValuePair<string, List<JObject>>> result = new List<KeyValuePair<string, List<JObject>>>();
            if (section.Value.Type == JTokenType.Null)
            {
                return result;
            }
            if (section.Value.Type != JTokenType.Object)
            {
                throw new FormatException(String.Format("HAL: {0} is not an object", section.Name));
            }
            foreach (JProperty rel in ((JObject)section.Value).Properties())
            {
                List<JObject> items = new List<JObject>();
                if (rel.Value.Type == JTokenType.Null)
                {
                    continue;
                }
                if (rel.Value.Type == JTokenType.Object)
                {
                    items.Add((JObject)rel.Value);
                }
                else if (rel.Value.Type == JTokenType.Array)
                {
                    foreach (JToken item in (JArray)rel.Value)
                    {
                        if (item.Type == JTokenType.Null)
                        {
                            continue;
                        }
                        if (item.Type != JTokenType.Object)
                        {
                            throw new FormatException(String.Format("HAL: {0}/{1} holds a {2}", section.Name, rel.Name, item.Type));
                        }
                        items.Add((JObject)item);
                    }
                }
                else
                {
                    throw new FormatException(String.Format("HAL: {0}/{1} is a {2}", section.Name, rel.Name, rel.Value.Type));
                }
                result.Add(new KeyValuePair<string, List<JObject>>(rel.Name, items));
            }
            return result;
        }

        private static Uri makeUri(JToken href)
        {
            if (href == null || href.Type != JTokenType.String)
            {
                return null;
            }
            Uri uri;
            Uri.TryCreate((string)href, UriKind.RelativeOrAbsolute, out uri);
            return uri;
        }

        /// <summary>
        /// Objects and arrays as indented JSON text, strings as they are, booleans "True"/"False",
        /// null as "", numbers in invariant culture.
        /// </summary>
        private static string text(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.Indented);
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return ((bool)token).ToString();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return String.Empty;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return ((IFormattable)((JValue)token).Value).ToString(null, CultureInfo.InvariantCulture);
                default:
                    return token.ToString(Formatting.None);
            }
        }
    }
}
