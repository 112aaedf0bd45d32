/*
 * Reads the StructFirst and EffectFirst scores for "RunpodComfyArchAPI_HighModRender" out of a
 * JSON object keyed by node names and exposes them as strings. Callers run parseData before any
 * getter: it scans every node for a "pc" property with that value and copies the two fields of
 * that node's "value" object into the values dictionary that all getters read. getScore condenses
 * the stored numbers into a "min-max" string, while the per-key getters return one entry or "0".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser
{
    public class RunpodComfyArchAPI_HighModRender: APIScoreParserBase
    {
        public const String StructFirst = "StructFirst";
        public const String EffectFirst = "EffectFirst";

        private Dictionary<String, String> values = new Dictionary<string, string>();

        public Dictionary<String, String> getValues()
        {
            return values;
        }

        public String getScore()
        {
            if (values.Count > 0)
            {
                
                List<int> ints = values.Values  
                .Select(v => {
                    if (int.TryParse(v, out int result))
                        return (int?)result;
                    return null; // handle invalid input
                })
                .Where(v => v.HasValue) // filter out nulls
                .Select(v => v.Value)
                .ToList();
                if (ints.Count == 0) return "0";
                int min = ints.Min();  
                int max = ints.Max();
                return String.Format("{0}-{1}", min, max);
            }
            else
            {
               return "0";
            }
        }
     

        public void parseData(JObject jobj)
        {
            try
            {
                foreach (JProperty jnode in jobj.Properties())
                {
                    JObject node = (JObject)jnode.Value;
                    String Update = jnode.Name;
                    foreach (JProperty item in node.Properties())
                    {
                        if (item.Name.Equals("pc") && item.Value.ToString().Equals("RunpodComfyArchAPI_HighModRender"))
                        {
                            try
                            {
                                JObject outPut = (JObject)jobj[Update]["value"];
                                // Clearing happens before the reads below, so if either field is
                                // missing, the inner catch leaves the dictionary empty or holding
                                // StructFirst alone.
                                values.Clear();
                                values[StructFirst] = outPut[StructFirst].ToString();
                                values[EffectFirst] = outPut[EffectFirst].ToString();

                                // This break ends only the scan of the current node; the outer
                                // loop goes on, and a later matching node overwrites these values.
                                break;
                            }
                            catch (Exception exc)
                            {
                                Trace.WriteLine(exc.Message);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Walks the entries comparing keys with ordinal equality and returns "0" when no key
        /// matches, for example before parseData has found a node.
        /// </summary>
        private string getValue(String type)
        {
            string re = "0";
            foreach (var item in values)
            {
                if (item.Key.Equals(type))
                {
                    re = item.Value.ToString();
                    break;
                }
            }
            return re;
        }

        public string getStructFirstValue()
        {
            return getValue(StructFirst);
        }

        public string getEffectFirstValue()
        {
            return getValue(EffectFirst);
        }

        public string getValueByAPIType(string type)
        {
            // Any type other than StructFirst, including unknown strings, yields the EffectFirst
            // value.
            if (type.Equals(StructFirst))
            {
                return getStructFirstValue();
            }
            else
            {
                return getEffectFirstValue();
            }
        }
    }
}
