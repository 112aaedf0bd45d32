/*
 * Pulls two scores, keyed StructFirst and EffectFirst, out of a JSON object whose top-level
 * entries are nodes, and returns them as strings. parseData must run first: it looks for a node
 * whose "pc" property equals "RunpodComfyAPI_SuRender" and copies the two fields from that node's
 * "value" object into the shared values dictionary. The getters then read that dictionary.
 * getScore reduces the stored numbers to a min-max range, and the other getters return single
 * entries, falling back to "0" when a key is absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser
{
    public class RunpodComfyAPI_SuRender: APIScoreParserBase
    {
        public const String StructFirst = "StructFirst";
        public const String EffectFirst = "EffectFirst";

        /// <summary>
        /// Filled only by parseData and emptied each time a matching node is found, so it holds the
        /// fields of the last match.
        /// </summary>
        private Dictionary<String, String> values = new Dictionary<string, string>();

        /// <summary>
        /// Hands out the live dictionary, so changes the caller makes show up in every getter.
        /// </summary>
        public Dictionary<String, String> getValues()
        {
            return values;
        }

        public String getScore()
        {
            if (values.Count > 0)
            {
                
                // Entries that do not parse as int are dropped; for "3" and "7" the result is
                // "3-7", and for two equal values such as "5" it is "5-5".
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
                    // A top-level entry whose value is not an object makes this cast throw; the
                    // outer catch logs it, and the remaining entries go unread.
                    JObject node = (JObject)jnode.Value;
                    String Update = jnode.Name;
                    foreach (JProperty item in node.Properties())
                    {
                        if (item.Name.Equals("pc") && item.Value.ToString().Equals("RunpodComfyAPI_SuRender"))
                        {
                            try
                            {
                                JObject outPut = (JObject)jobj[Update]["value"];
                                values.Clear();
                                values[StructFirst] = outPut[StructFirst].ToString();
                                values[EffectFirst] = outPut[EffectFirst].ToString();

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
