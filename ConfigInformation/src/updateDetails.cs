using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleLog;

namespace ConfigInformation
{
    /// <summary>
    /// One change the cloud pushes: the operation (CREATE, UPDATE, DELETE), the kind of resource
    /// (TENANT, USER, V2_PRINTER, V2_PRINT_QUEUE, SNMP_CONFIGURATION, PRINTRULES) and its data:
    /// the resource's JSON, or for a DELETE the link of the resource.
    /// </summary>
    public class updateDetails
    {
        public string operation;
        public string resourceType;
        public string data;

        /// <summary>
        /// Reads a pushed list of changes, in the order they are to be applied. data is given as
        /// text whether the cloud sends it as a JSON string or as the resource's JSON itself.
        /// Returns null when the JSON cannot be read.
        /// </summary>
        public static List<updateDetails> getUpdateDetails(string json)
        {
            try
            {
                List<updateDetails> res = new List<updateDetails>();
                foreach (JToken item in JArray.Parse(json))
                {
                    updateDetails details = new updateDetails();
                    details.operation = (string)item["operation"];
                    details.resourceType = (string)item["resourceType"];
                    JToken data = item["data"];
                    if (data != null && data.Type != JTokenType.Null)
                    {
                        details.data = data.Type == JTokenType.String ? (string)data : data.ToString(Formatting.None);
                    }
                    res.Add(details);
                }
                return res;
            }
            catch (Exception ex)
            {
                Log.Error("updateDetails: Error reading update list, ex: {0}", ex.Message);
                return null;
            }
        }
    }
}
